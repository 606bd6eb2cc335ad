/*
 * Drives the cross-analysis tab. The constructor seeds a default period, the two axes and the
 * filter option lists, and every command ends up in LoadAsync. LoadAsync refreshes the analytics,
 * loads suppliers once, clamps the start date and builds a FiltreCube from the current selections.
 * It then queries AnalyseRepository, shapes the result with TableauCroise, pushes it to bound
 * properties on the UI dispatcher, and hands a synthesis factory to the shared SyntheseViewModel.
 * Overlapping load requests are merged through IsLoading and a pending-reload flag, and a static
 * AppCommand lets the ribbon open the tab through the Prism region manager.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.UI;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Core.Security.Attributes;
namespace DalvoNo.Modules.Statistiques.Analyse;

/// <summary>
/// VM de l'onglet "Analyse" (cube OLAP) : le pharmacien croise une mesure
/// (CA / Bénéfice / Marge / Quantité / Nb ventes) avec un axe de lignes et un axe de
/// colonnes (Temps, Canal, Organisme, Catégorie, Origine, Fournisseur — extensible),
/// FILTRE par canal/organisme/catégorie/origine (multi) + fournisseur + période
/// (presets type Excel). Tout est calculé par le dépôt (AnalyseRepository) puis
/// mis en forme (TableauCroise) — WPF uniquement fait le rendu.
/// </summary>
[SecureResource("StatistiquesAnalyse")]
public class AnalyseViewModel : BindableBase, INavigationAware
{
    private readonly AnalyseRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;

    public List<OptionListe<MesureCube>> Mesures { get; } = OptionsAnalyse.Mesures;
    public List<OptionListe<Granularite>> Granularites { get; } = OptionsAnalyse.Granularites;
    public List<OptionListe<DimensionCube>> Axes { get; } = OptionsAnalyse.Axes;

    private List<OptionFournisseur> _fournisseurs = [];
    public List<OptionFournisseur> Fournisseurs { get => _fournisseurs; set => SetProperty(ref _fournisseurs, value); }
    private OptionFournisseur? _fournisseurSelectionne;
    public OptionFournisseur? FournisseurSelectionne { get => _fournisseurSelectionne; set => SetProperty(ref _fournisseurSelectionne, value); }

    /// <summary>
    /// Each group holds tickable options: the key goes into the FiltreCube and the label is what
    /// the user sees.
    /// </summary>
    public ObservableCollection<OptionFiltre> Canaux { get; }
    public ObservableCollection<OptionFiltre> Organismes { get; }
    public ObservableCollection<OptionFiltre> Categories { get; }
    public ObservableCollection<OptionFiltre> Origines { get; }

    /// <summary>Mini-synthèse analytique partagée entre les onglets analytiques.</summary>
    public SyntheseViewModel Synthese { get; } = new("Analyse croisée");

    private OptionListe<MesureCube>? _mesure;
    public OptionListe<MesureCube>? MesureSelectionnee { get => _mesure; set => SetProperty(ref _mesure, value); }
    private OptionListe<Granularite>? _granularite;
    public OptionListe<Granularite>? GranulariteSelectionnee { get => _granularite; set => SetProperty(ref _granularite, value); }
    private OptionListe<DimensionCube>? _axeLigne;
    public OptionListe<DimensionCube>? AxeLigneSelectionne { get => _axeLigne; set => SetProperty(ref _axeLigne, value); }
    private OptionListe<DimensionCube>? _axeColonne;
    public OptionListe<DimensionCube>? AxeColonneSelectionne { get => _axeColonne; set => SetProperty(ref _axeColonne, value); }
    private DateTime? _du;
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    private DateTime? _au;
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    /// <summary>
    /// Set when a load is requested while another is running. However many requests arrive
    /// meanwhile, they trigger a single extra LoadAsync once the current one finishes.
    /// </summary>
    private bool _rechargeDemandee;

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand EffacerFiltresCommand { get; }
    public DelegateCommand AujourdHuiCommand { get; }
    public DelegateCommand HierCommand { get; }
    public DelegateCommand IlYA2JoursCommand { get; }
    public DelegateCommand CetteSemaineCommand { get; }
    public DelegateCommand CeMoisCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }

    private List<string> _colonnes = [];
    public List<string> Colonnes { get => _colonnes; set => SetProperty(ref _colonnes, value); }
    private List<LigneCroisee> _lignes = [];
    public List<LigneCroisee> Lignes { get => _lignes; set => SetProperty(ref _lignes, value); }
    private List<ComposanteRow> _composantes = [];
    public List<ComposanteRow> Composantes { get => _composantes; set => SetProperty(ref _composantes, value); }
    private List<VentilationRow> _ventilations = [];
    public List<VentilationRow> Ventilations { get => _ventilations; set => SetProperty(ref _ventilations, value); }
    private List<PointSerieRow> _serie = [];
    public List<PointSerieRow> Serie { get => _serie; set => SetProperty(ref _serie, value); }
    private string _totalTexte = "0,00";
    public string TotalTexte { get => _totalTexte; set => SetProperty(ref _totalTexte, value); }
    private string _mesureTexte = "Chiffre d'affaires";
    public string MesureTexte { get => _mesureTexte; set => SetProperty(ref _mesureTexte, value); }
    private string _sousTitre = "";
    public string SousTitre { get => _sousTitre; set => SetProperty(ref _sousTitre, value); }
    private string _tauxMargeTexte = "—";
    public string TauxMargeTexte { get => _tauxMargeTexte; set => SetProperty(ref _tauxMargeTexte, value); }
    private bool _aucuneDonnee;
    public bool AucuneDonnee { get => _aucuneDonnee; set => SetProperty(ref _aucuneDonnee, value); }

    public AnalyseViewModel(AnalyseRepository repository, IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;

        // The default period runs from the first of the current month to today, with the first
        // measure, monthly granularity, time on rows and channel on columns.
        var today = DateTime.Today;
        _du = new DateTime(today.Year, today.Month, 1);
        _au = today;

        Canaux = Options(("Libre", "Vente libre"), ("Chifa", "CHIFA"), ("Preparation", "Préparation"));
        Organismes = Options(("CNAS", "CNAS"), ("CASNOS", "CASNOS"), ("Aucun", "Hors tiers payant"), ("Inconnu", "Organisme inconnu"));
        Categories = Options(("Medicament", "Médicament"), ("Parapharmacie", "Parapharmacie"), ("Ingredient", "Ingrédient"));
        Origines = Options(("Facture", "Facture"), ("BL", "Bon de livraison"));

        MesureSelectionnee = Mesures.First();
        GranulariteSelectionnee = Granularites.First(g => g.Valeur == Granularite.Mois);
        AxeLigneSelectionne = Axes.First(a => a.Valeur == DimensionCube.Temps);
        AxeColonneSelectionne = Axes.First(a => a.Valeur == DimensionCube.Canal);

        // ObservesProperty re-queries CanExecute whenever IsLoading changes, so the refresh button
        // is greyed out during a load. The preset commands have no such guard and rely on
        // LoadAsync queuing instead.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading).ObservesProperty(() => IsLoading);
        EffacerFiltresCommand = new DelegateCommand(async () => await EffacerFiltresAsync());
        // The today, this-week, this-month and this-year presets use the date captured when the
        // view model was built. Yesterday and two days ago read DateTime.Today each time they run.
        AujourdHuiCommand = new DelegateCommand(async () => await SetRangeAsync(today, today));
        HierCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)));
        IlYA2JoursCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-2)));
        // The formula maps DayOfWeek to a Monday-based index. On Wednesday (3) it gives 2, so the
        // range starts two days back. On Sunday (0) it gives 6, which reaches back to the
        // preceding Monday.
        CetteSemaineCommand = new DelegateCommand(async () => { var idx = ((int)today.DayOfWeek + 6) % 7; await SetRangeAsync(today.AddDays(-idx), today); });
        CeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(today.Year, today.Month, 1), today));
        CetteAnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(today.Year, 1, 1), today));
    }

    private static ObservableCollection<OptionFiltre> Options(params (string cle, string libelle)[] valeurs) =>
        new(valeurs.Select(v => new OptionFiltre { Cle = v.cle, Libelle = v.libelle }));

    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        // Each setter raises PeriodeLabel when the date changes. The load then runs with the new
        // dates.
        Du = du; Au = au;
        await LoadAsync();
    }

    private async Task EffacerFiltresAsync()
    {
        // Only the tick boxes and the supplier are reset. Period, measure, granularity and axes
        // keep their current values.
        foreach (var option in Canaux.Concat(Organismes).Concat(Categories).Concat(Origines))
            option.EstCoche = false;
        // Index 0 is the "Tous les fournisseurs" entry whenever the list comes from
        // ChargerFournisseursAsync.
        if (Fournisseurs.Count > 0) FournisseurSelectionne = Fournisseurs[0];
        await LoadAsync();
    }

    private static string[]? Selection(IEnumerable<OptionFiltre> options)
    {
        // Returns null instead of an empty array when nothing in the group is ticked.
        var cles = options.Where(o => o.EstCoche).Select(o => o.Cle).ToArray();
        return cles.Length == 0 ? null : cles;
    }

    private async Task LoadAsync()
    {
        // A call made during a load only records the request and returns at once. The rerun
        // happens at the end of the active call.
        if (IsLoading) { _rechargeDemandee = true; return; }
        IsLoading = true;
        try
        {
            await _refresher.RefreshNowAsync();
            // Suppliers are fetched lazily on the first load and never reloaded while the list is
            // non-empty.
            if (Fournisseurs.Count == 0) await ChargerFournisseursAsync();
            // Borne BI (Statistiques > Période) — identique à tous les rapports statistiques.
            Du = FormuleOfficine.ClampDuBi(Du);

            // Null selections fall back to Mois, CA, Temps and Canal, and null dates fall back to
            // today. For the supplier, only a non-null Id becomes a one-element filter, so the
            // "Sans fournisseur" entry sends Guid.Empty.
            var filtre = new FiltreCube
            {
                DuDateKey = AnalyseRepository.DateKey((Du ?? DateTime.Today).Date),
                AuDateKey = AnalyseRepository.DateKey((Au ?? DateTime.Today).Date),
                Granularite = GranulariteSelectionnee?.Valeur ?? Granularite.Mois,
                Mesure = MesureSelectionnee?.Valeur ?? MesureCube.CA,
                AxeLigne = AxeLigneSelectionne?.Valeur ?? DimensionCube.Temps,
                AxeColonne = AxeColonneSelectionne?.Valeur ?? DimensionCube.Canal,
                Canaux = Selection(Canaux),
                Organismes = Selection(Organismes),
                Categories = Selection(Categories),
                Origines = Selection(Origines),
                Fournisseurs = FournisseurSelectionne?.Id is { } fid ? [fid] : null
            };

            CubeResultat res;
            // Any repository exception is swallowed and replaced by a new CubeResultat, so the
            // grid, totals and synthesis are still rebuilt instead of the error reaching the
            // caller.
            try { res = await _repo.GetAsync(filtre); }
            catch { res = new CubeResultat(); }
            var lignes = TableauCroise.Lignes(res.Lignes, res.Colonnes, res.Cellules);
            var composantes = TableauCroise.Composantes(res.Composantes);
            var serie = TableauCroise.Serie(res.Serie);
            var ventilations = TableauCroise.Ventilations(res.Ventilations);
            // The margin rate uses CA whatever measure is shown. With TotalMarge 250 and TotalCA
            // 1000, the result is 25.0 formatted with one decimal. A CA of zero or less shows a
            // dash and avoids dividing by zero.
            var taux = res.TotalCA > 0 ? $"{res.TotalMarge / res.TotalCA * 100m:N1} %" : "—";
            // All bound properties are assigned in one synchronous dispatcher call, so they change
            // together on the UI thread. The rows and series are prepared beforehand, outside that
            // call.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Colonnes = res.Colonnes;
                Lignes = lignes;
                Composantes = composantes;
                Ventilations = ventilations;
                Serie = serie;
                TotalTexte = $"{res.Total:N2}";
                MesureTexte = MesureSelectionnee?.Libelle ?? "Chiffre d'affaires";
                TauxMargeTexte = taux;
                SousTitre = $"{res.TotalNbLignes} ligne(s) de vente · {PeriodeLabel}";
                AucuneDonnee = res.Cellules.Count == 0;
            });

            // Mini-synthèse analytique.
            var mesureLibelle = MesureSelectionnee?.Libelle ?? "Chiffre d'affaires";
            // Dates are captured as locals before Publier receives a factory, so the synthesis
            // uses the period of this load.
            var du = (Du ?? DateTime.Today).Date;
            var au = (Au ?? DateTime.Today).Date;
            Synthese.Publier(
                () => AnalyseSynthese.Construire(res, filtre.Mesure, mesureLibelle,
                    filtre.AxeLigne, filtre.AxeColonne, filtre.Granularite, du, au, DateTime.Today),
                PeriodeLabel);
        }
        finally { IsLoading = false; }
        // Runs after finally has cleared IsLoading, so the queued reload is not itself deferred.
        // The flag is reset first, so only requests made during that rerun schedule another one.
        if (_rechargeDemandee) { _rechargeDemandee = false; await LoadAsync(); }
    }

    private async Task ChargerFournisseursAsync()
    {
        // The list is ordered: "all" with a null Id first, then the repository rows, then "Sans
        // fournisseur" with Guid.Empty. On failure only the "all" entry remains.
        List<OptionFournisseur> options;
        try
        {
            var rows = await _repo.ListerFournisseursAsync();
            options = [new OptionFournisseur { Id = null, Nom = "Tous les fournisseurs" }];
            // Item1 is taken as the supplier Id and Item2 as the name shown.
            options.AddRange(rows.Select(r => new OptionFournisseur { Id = r.Item1, Nom = r.Item2 }));
            options.Add(new OptionFournisseur { Id = Guid.Empty, Nom = "Sans fournisseur" });
        }
        catch
        {
            options = [new OptionFournisseur { Id = null, Nom = "Tous les fournisseurs" }];
        }

        Application.Current.Dispatcher.Invoke(() =>
        {
            Fournisseurs = options;
            // ??= keeps a selection the user already made and picks "all" only when none exists.
            FournisseurSelectionne ??= options[0];
        });
    }

    /// <summary>
    /// Loads only when no rows are shown yet, so returning to the tab keeps the previous result
    /// until a refresh or filter change.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    { if (Lignes is null || Lignes.Count == 0) await LoadAsync(); }
    /// <summary>
    /// Always true, so Prism reuses the existing instance and its state for every navigation to
    /// this view.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    #region Ruban
    /// <summary>
    /// Asks the shared region manager to show AnalyseView in TabRegion, via the dispatcher so
    /// navigation happens on the UI thread.
    /// </summary>
    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(AnalyseView)));
    }
    /// <summary>
    /// Static ribbon entry: its action navigates to the tab rather than reloading data, which
    /// happens in OnNavigatedTo.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Analyse croisée",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ChiffreAffaireSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ChiffreAffaireSidebar2.png",
        ToolTip = "Croise le chiffre d'affaires et le bénéfice par période, type de vente, organisme, type de produit et origine du lot"
    };
    #endregion
}
