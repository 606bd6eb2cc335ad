/*
 * Drives a purchases cross-analysis screen. The user picks a date range, measure, granularity, row
 * and column dimensions, checked categories and document types, and a supplier. LoadAsync turns
 * these into a FiltreCubeAchats, fetches a result from the repository and reshapes it through
 * TableauCroise. It then pushes the tables, totals and labels to bound properties on the UI
 * thread. Every quick range command and the clear-filters command ends in LoadAsync, and
 * navigation triggers the first load. IsLoading and _rechargeDemandee together keep one load
 * running at a time and queue at most one follow-up.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Analyse;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;
using System.Collections.ObjectModel;
using System.Windows;

namespace DalvoNo.Modules.Statistiques.AnalyseAchats;

/// <summary>
/// Analyse croisée des achats — filtres rapides, fournisseur, état vide/chargement,
/// s'appuyant sur le cube analytique (<see cref="AnalyseAchatsRepository"/>).
/// </summary>
[SecureResource("StatistiquesAnalyseAchats")]
public class AnalyseAchatsViewModel : BindableBase, INavigationAware
{
    private readonly AnalyseAchatsRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;

    /// <summary>
    /// Sets the defaults without fetching anything: the range runs from the first of the current
    /// month to today, with rows by supplier, columns by product category, monthly granularity and
    /// the first measure.
    /// </summary>
    public AnalyseAchatsViewModel(AnalyseAchatsRepository repository, IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;
        var aujourdHui = DateTime.Today;
        _du = new DateTime(aujourdHui.Year, aujourdHui.Month, 1);
        _au = aujourdHui;
        Categories = Options(("Medicament", "Médicament"), ("Parapharmacie", "Parapharmacie"), ("Ingredient", "Ingrédient"));
        Pieces = Options(("Facture", "Facture"), ("BL", "Bon de livraison"), ("Avoir", "Avoir"), ("RemiseFinanciere", "Remise financière"));
        MesureSelectionnee = Mesures.First();
        GranulariteSelectionnee = Granularites.First(g => g.Valeur == Granularite.Mois);
        AxeLigneSelectionne = Axes.First(x => x.Valeur == DimensionAchat.Fournisseur);
        AxeColonneSelectionne = Axes.First(x => x.Valeur == DimensionAchat.CategorieProduit);
        // ObservesProperty re-queries CanExecute whenever IsLoading changes, so the refresh button
        // stays disabled while a load runs.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading).ObservesProperty(() => IsLoading);
        EffacerFiltresCommand = new DelegateCommand(async () => await EffacerFiltresAsync());
        AujourdHuiCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today, DateTime.Today));
        HierCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)));
        CetteSemaineCommand = new DelegateCommand(async () =>
        {
            var d = DateTime.Today;
            // Backs up to Monday, since DayOfWeek counts Sunday as 0. Wednesday (3) gives (3+6)%7
            // = 2 days back, and Sunday (0) gives 6 days back.
            await SetRangeAsync(d.AddDays(-(((int)d.DayOfWeek + 6) % 7)), d);
        });
        CeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        MoisPasseCommand = new DelegateCommand(async () =>
        {
            // The day before the first of this month is the last day of the previous month. On 15
            // March the range is therefore 1 February to the end of February, and in January it
            // rolls back to December of the year before.
            var prev = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);
            await SetRangeAsync(new DateTime(prev.Year, prev.Month, 1), prev);
        });
        CetteAnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
    }

    /// <summary>
    /// Cle is the key copied into the filter arrays by Selection; Libelle is the displayed text.
    /// </summary>
    private static ObservableCollection<OptionFiltre> Options(params (string cle, string libelle)[] valeurs)
        => new(valeurs.Select(v => new OptionFiltre { Cle = v.cle, Libelle = v.libelle }));

    public List<OptionListe<MesureAchat>> Mesures { get; } = OptionsAnalyseAchats.Mesures;
    public List<OptionListe<Granularite>> Granularites { get; } = OptionsAnalyse.Granularites;
    public List<OptionListe<DimensionAchat>> Axes { get; } = OptionsAnalyseAchats.Axes;
    public ObservableCollection<OptionFiltre> Categories { get; }
    public ObservableCollection<OptionFiltre> Pieces { get; }
    private List<OptionFournisseur> _fournisseurs = new();
    public List<OptionFournisseur> Fournisseurs
    {
        get => _fournisseurs;
        set => SetProperty(ref _fournisseurs, value);
    }

    private OptionFournisseur? _fournisseurSelectionne;
    public OptionFournisseur? FournisseurSelectionne
    {
        get => _fournisseurSelectionne;
        set => SetProperty(ref _fournisseurSelectionne, value);
    }

    private OptionListe<MesureAchat>? _mesure;
    public OptionListe<MesureAchat>? MesureSelectionnee
    {
        get => _mesure;
        set => SetProperty(ref _mesure, value);
    }

    private OptionListe<Granularite>? _granularite;
    public OptionListe<Granularite>? GranulariteSelectionnee
    {
        get => _granularite;
        set => SetProperty(ref _granularite, value);
    }

    private OptionListe<DimensionAchat>? _axeLigne;
    public OptionListe<DimensionAchat>? AxeLigneSelectionne
    {
        get => _axeLigne;
        set => SetProperty(ref _axeLigne, value);
    }

    private OptionListe<DimensionAchat>? _axeColonne;
    public OptionListe<DimensionAchat>? AxeColonneSelectionne
    {
        get => _axeColonne;
        set => SetProperty(ref _axeColonne, value);
    }

    private DateTime? _du;
    public DateTime? Du
    {
        get => _du;
        // A change to either bound re-raises PeriodeLabel, which is computed from both and has no
        // backing field.
        set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
    }

    private DateTime? _au;
    public DateTime? Au
    {
        get => _au;
        set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
    }

    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
    /// <summary>
    /// Set when LoadAsync is called during a running load and read once after that load ends.
    /// Several calls in the meantime therefore collapse into a single follow-up load.
    /// </summary>
    private bool _rechargeDemandee;

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand EffacerFiltresCommand { get; }
    public DelegateCommand AujourdHuiCommand { get; }
    public DelegateCommand HierCommand { get; }
    public DelegateCommand CetteSemaineCommand { get; }
    public DelegateCommand CeMoisCommand { get; }
    public DelegateCommand MoisPasseCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }

    private List<string> _colonnes = new();
    public List<string> Colonnes { get => _colonnes; set => SetProperty(ref _colonnes, value); }
    private List<LigneCroisee> _lignes = new();
    public List<LigneCroisee> Lignes { get => _lignes; set => SetProperty(ref _lignes, value); }
    private List<ComposanteRow> _composantes = new();
    public List<ComposanteRow> Composantes { get => _composantes; set => SetProperty(ref _composantes, value); }
    private List<VentilationRow> _ventilations = new();
    public List<VentilationRow> Ventilations { get => _ventilations; set => SetProperty(ref _ventilations, value); }
    private List<PointSerieRow> _serie = new();
    public List<PointSerieRow> Serie { get => _serie; set => SetProperty(ref _serie, value); }
    /// <summary>
    /// These are the texts shown before the first load: a zero total and the Net measure label.
    /// </summary>
    private string _totalTexte = "0,00";
    public string TotalTexte { get => _totalTexte; set => SetProperty(ref _totalTexte, value); }
    private string _mesureTexte = LibellesAchats.NomMesure(MesureAchat.Net);
    public string MesureTexte { get => _mesureTexte; set => SetProperty(ref _mesureTexte, value); }
    private string _sousTitre = "";
    public string SousTitre { get => _sousTitre; set => SetProperty(ref _sousTitre, value); }
    private string _tauxRemiseTexte = "—";
    public string TauxRemiseTexte { get => _tauxRemiseTexte; set => SetProperty(ref _tauxRemiseTexte, value); }
    private bool _aucuneDonnee;
    public bool AucuneDonnee { get => _aucuneDonnee; set => SetProperty(ref _aucuneDonnee, value); }

    public SyntheseViewModel Synthese { get; } = new("Analyse croisée des achats");

    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du;
        Au = au;
        await LoadAsync();
    }

    private async Task EffacerFiltresAsync()
    {
        // Only the checkbox filters and the supplier are reset; dates, measure, granularity and
        // axes keep their values. Fournisseurs[0] is the all-suppliers entry that
        // ChargerFournisseursAsync puts first, and the count check skips this step before
        // suppliers are loaded.
        foreach (var o in Categories.Concat(Pieces)) o.EstCoche = false;
        if (Fournisseurs.Count > 0) FournisseurSelectionne = Fournisseurs[0];
        await LoadAsync();
    }

    private static string[]? Selection(IEnumerable<OptionFiltre> options)
    {
        // When no option is checked this returns null rather than an empty array, leaving that
        // filter field unset.
        var cles = options.Where(o => o.EstCoche).Select(o => o.Cle).ToArray();
        return cles.Length == 0 ? null : cles;
    }

    private async Task LoadAsync()
    {
        // A second call during a load returns at once and a reload follows when it ends; the quick
        // range buttons have no CanExecute guard, so only this check keeps loads from overlapping.
        if (IsLoading) { _rechargeDemandee = true; return; }
        IsLoading = true;
        try
        {
            // The analytics refresher is awaited before querying. The supplier list is loaded only
            // while it is still empty.
            await _refresher.RefreshNowAsync();
            if (Fournisseurs.Count == 0) await ChargerFournisseursAsync();
            // Du is written back after the clamp, so the filter, the period label and the
            // synthesis all use the adjusted start date.
            Du = FormuleOfficine.ClampDuBi(Du);
            // Unset selections fall back to the constructor's defaults. A supplier option whose Id
            // is null, the all-suppliers entry, gives a null supplier filter; any other supplier
            // gives a one-element array.
            var filtre = new FiltreCubeAchats
            {
                DuDateKey = CubeAchatsQuery.DateKey((Du ?? DateTime.Today).Date),
                AuDateKey = CubeAchatsQuery.DateKey((Au ?? DateTime.Today).Date),
                Granularite = GranulariteSelectionnee?.Valeur ?? Granularite.Mois,
                Mesure = MesureSelectionnee?.Valeur ?? MesureAchat.Net,
                AxeLigne = AxeLigneSelectionne?.Valeur ?? DimensionAchat.Fournisseur,
                AxeColonne = AxeColonneSelectionne?.Valeur ?? DimensionAchat.CategorieProduit,
                Categories = Selection(Categories),
                Pieces = Selection(Pieces),
                Fournisseurs = FournisseurSelectionne?.Id is { } f ? new[] { f } : null,
            };
            CubeAchatsResultat res;
            // Any repository exception is swallowed and replaced by a default CubeAchatsResultat,
            // and the rest of the load runs on it.
            try { res = await _repo.GetAsync(filtre); }
            catch { res = new CubeAchatsResultat(); }
            var lignes = TableauCroise.Lignes(res.Lignes, res.Colonnes, res.Cellules);
            var composantes = TableauCroise.Composantes(res.Composantes);
            var serie = TableauCroise.Serie(res.Serie);
            var ventilations = TableauCroise.Ventilations(res.Ventilations);
            // This is the discount as a percentage of the TTC total, with one decimal: 50 of
            // discount on 1000 TTC gives 5.0 %. A total of zero or less shows a dash and avoids
            // dividing by zero.
            var taux = res.TotalTtc > 0 ? $"{res.TotalRemise / res.TotalTtc * 100m:N1} %" : "—";
            var mesureLibelle = LibellesAchats.NomMesure(filtre.Mesure);
            Application.Current.Dispatcher.Invoke(() =>
            {
                Colonnes = res.Colonnes;
                Lignes = lignes;
                Composantes = composantes;
                Ventilations = ventilations;
                Serie = serie;
                TotalTexte = $"{res.Total:N2}";
                MesureTexte = mesureLibelle;
                TauxRemiseTexte = taux;
                SousTitre = $"{res.TotalNbLignes} ligne(s) d'achat · {PeriodeLabel}";
                // The empty-data flag looks only at the crosstab cells, not at the series,
                // components or breakdowns.
                AucuneDonnee = res.Cellules.Count == 0;
            });
            var du = (Du ?? DateTime.Today).Date;
            var au = (Au ?? DateTime.Today).Date;
            // Synthese receives a builder delegate rather than a finished summary, along with the
            // period label.
            Synthese.Publier(() => AnalyseAchatsSynthese.Construire(res, filtre.Mesure, filtre.AxeLigne, filtre.AxeColonne, filtre.Granularite, du, au, DateTime.Today), PeriodeLabel);
        }
        finally
        {
            // Reset in finally so a failing refresher or supplier load cannot leave IsLoading
            // stuck. A stuck flag would disable RefreshCommand and turn every later call into a
            // mere reload request.
            IsLoading = false;
        }
        // The queued reload runs only after IsLoading is cleared; otherwise the recursive call
        // would see a load in progress and just requeue itself.
        if (_rechargeDemandee) { _rechargeDemandee = false; await LoadAsync(); }
    }

    private async Task ChargerFournisseursAsync()
    {
        // The all-suppliers entry with a null Id always comes first. If listing fails, it is the
        // only entry.
        var options = new List<OptionFournisseur> { new() { Id = null, Nom = "Tous les fournisseurs" } };
        try
        {
            var rows = await _repo.ListerFournisseursAsync();
            options.AddRange(rows.Select(r => new OptionFournisseur { Id = r.Id, Nom = r.Nom }));
        }
        catch { }
        Application.Current.Dispatcher.Invoke(() =>
        {
            Fournisseurs = options;
            // ??= keeps a supplier that is already selected and picks the all-suppliers entry only
            // when none is.
            FournisseurSelectionne ??= options[0];
        });
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loads only while no rows are shown. Because IsNavigationTarget returns true, Prism
        // reuses this instance, so returning to the tab keeps the last results.
        if (Lignes == null || Lignes.Count == 0) await LoadAsync();
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    static async Task AppCommandAction()
    {
        // Navigates TabRegion to AnalyseAchatsView through the shared region manager, on the UI
        // dispatcher.
        await Application.Current.Dispatcher.InvokeAsync(() => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(AnalyseAchatsView)));
    }

    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction()) { Caption = "Analyse croisée des achats", Icon1Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar1.png", Icon2Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar2.png", ToolTip = "Croise les achats par période, fournisseur, type de produit, type de pièce et laboratoire" };
}
