/*
 * Loads the lots received for a date range from the repository, then filters them in memory by
 * category, supplier, search words, selected entry and margin status. It publishes a per-lot, a
 * per-entry and a per-supplier table, plus summary cards and a synthesis. Control runs LoadAsync →
 * ChargerUneFoisAsync → AppliquerFiltres on the dispatcher. Filter setters go through
 * FiltrerSiActif, which recomputes only after a first load and while _suspendre is false, so
 * several filters can be changed with a single recompute at the end. Cards and synthesis use the
 * scope before the status filter, so changing the status changes only the tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Produits.Marges;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.MargesEntrees;

/// <summary>
/// Contrôle des marges des entrées : lots vendus à perte, sans marge, sous le
/// minimum fixé ou sous la marge habituelle, par lot, par entrée et par fournisseur.
/// </summary>
[SecureResource(nameof(DalvoNo.Modules.Statistiques.StatistiquesResourceNames.StatistiquesMargesEntrees))]
public class MargesEntreesViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// A null Valeur means no supplier filter in Perimetre; this single instance is reselected on
    /// reset and used as the fallback after a reload.
    /// </summary>
    private static readonly OptionMarge<Guid?> TousFournisseurs =
        new() { Valeur = null, Libelle = "Tous les fournisseurs" };

    /// <summary>
    /// Valeur is compared with EstParapharmacie and null keeps every product; the first entry is
    /// the default at construction and on reset.
    /// </summary>
    public List<OptionMarge<bool?>> Categories { get; } = new()
    {
        new() { Valeur = true, Libelle = "Parapharmacie" },
        new() { Valeur = false, Libelle = "Médicaments" },
        new() { Valeur = null, Libelle = "Tous les produits" },
    };

    /// <summary>
    /// Each value is passed to AgregationsMarges.Retenir to decide which lots are kept; the first
    /// entry is the default.
    /// </summary>
    public List<OptionMarge<FiltreStatutMarge>> Statuts { get; } = new()
    {
        new() { Valeur = FiltreStatutMarge.Anomalies, Libelle = "Toutes les anomalies" },
        new() { Valeur = FiltreStatutMarge.NegativesEtNulles, Libelle = "À perte ou sans marge" },
        new() { Valeur = FiltreStatutMarge.Negatives, Libelle = "Vendus à perte" },
        new() { Valeur = FiltreStatutMarge.Nulles, Libelle = "Sans marge (0 %)" },
        new() { Valeur = FiltreStatutMarge.SousMinimum, Libelle = "Sous le minimum fixé" },
        new() { Valeur = FiltreStatutMarge.SousHabituelle, Libelle = "Sous la marge habituelle" },
        new() { Valeur = FiltreStatutMarge.Toutes, Libelle = "Tous les lots" },
    };

    private readonly MargesEntreesRepository _repo;
    /// <summary>
    /// True once a load has finished; before that, filter setters do not recompute and
    /// OnNavigatedTo still triggers a load.
    /// </summary>
    private bool _charge;
    /// <summary>
    /// While true, filter setters skip recomputing so a batch of changes ends with one explicit
    /// AppliquerFiltres.
    /// </summary>
    private bool _suspendre;
    /// <summary>
    /// Set when LoadAsync is called during a load, asking the running loop for one more pass.
    /// </summary>
    private bool _rechargerApres;

    public MargesEntreesViewModel(MargesEntreesRepository repository)
    {
        _repo = repository;
        var today = DateTime.Today;
        // Default range covers three months ending today, e.g. today 15/05 gives 16/02 to 15/05.
        _du = today.AddMonths(-3).AddDays(1);
        _au = today;

        RefreshCommand = new DelegateCommand(async () => await LoadAsync());
        MoisEnCoursCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(T0.Year, T0.Month, 1), T0));
        MoisPasseCommand = new DelegateCommand(async () =>
        {
            // The day before the 1st of the current month is the last day of the previous month,
            // e.g. on 10/03 the range becomes 01/02 to the end of February.
            var fin = new DateTime(T0.Year, T0.Month, 1).AddDays(-1);
            await SetRangeAsync(new DateTime(fin.Year, fin.Month, 1), fin);
        });
        TroisMoisCommand = new DelegateCommand(async () => await SetRangeAsync(T0.AddMonths(-3).AddDays(1), T0));
        AnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(T0.Year, 1, 1), T0));
        DouzeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(T0.AddMonths(-12).AddDays(1), T0));
        ReinitialiserFiltresCommand = new DelegateCommand(ReinitialiserFiltres);
        EffacerRechercheCommand = new DelegateCommand(() => Recherche = string.Empty);
        RetirerFiltreEntreeCommand = new DelegateCommand(() => EntreeFiltree = null);
        FiltrerFournisseurCommand = new DelegateCommand<MargeFournisseurRow>(r =>
        {
            if (r is null) return;
            // A supplier absent from the current options leaves the filters unchanged.
            var opt = Fournisseurs.FirstOrDefault(o => o.Valeur == r.FournisseurId);
            if (opt is null) return;
            // Selection happens under suspension so the tab switch is followed by exactly one
            // recompute.
            _suspendre = true;
            FournisseurSelectionne = opt;
            _suspendre = false;
            OngletSelectionne = OngletLots;
            AppliquerFiltres();
        });
        FiltrerEntreeCommand = new DelegateCommand<MargeEntreeRow>(r =>
        {
            if (r is null) return;
            _suspendre = true;
            EntreeFiltree = r;
            // Status is forced to Toutes, so the entry and supplier tables are not narrowed by
            // status while an entry is targeted.
            StatutSelectionne = Statuts.First(s => s.Valeur == FiltreStatutMarge.Toutes);
            _suspendre = false;
            OngletSelectionne = OngletLots;
            AppliquerFiltres();
        });
        OuvrirEntreeCommand = new DelegateCommand<LigneMargeEntree>(l =>
        {
            // An EntreeId of 0 is treated as no entry to open.
            if (l is null || l.EntreeId == 0) return;
            var p = new NavigationParameters();
            p.Add("Id", l.EntreeId);
            Application.Current.Dispatcher.Invoke(() =>
                PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", "EntreeFournisseurView", p));
        });
        OuvrirDetailsCommand = new DelegateCommand(() =>
        {
            // Missing bounds fall back to today; the entry id is added only when an entry filter
            // is active.
            var p = new NavigationParameters { { "Du", Du ?? T0 }, { "Au", Au ?? T0 } };
            if (EntreeFiltree is not null) p.Add("Id", EntreeFiltree.EntreeId);
            Application.Current.Dispatcher.Invoke(() =>
                PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", nameof(Details.DetailsMargesView), p));
        });
        _categorieSelectionnee = Categories[0];
        _statutSelectionne = Statuts[0];
        _fournisseurs = new List<OptionMarge<Guid?>> { TousFournisseurs };
        _fournisseurSelectionne = TousFournisseurs;
    }

    /// <summary>
    /// Read on each use, so the quick ranges use the date at the moment the command runs, not at
    /// construction.
    /// </summary>
    private static DateTime T0 => DateTime.Today;

    #region Bornes et actions

    private DateTime? _du;
    public DateTime? Du
    {
        get => _du;
        set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
    }

    private DateTime? _au;
    public DateTime? Au
    {
        get => _au;
        set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
    }

    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    /// <summary>
    /// The date setters do not load by themselves; this sets both bounds, then reloads once.
    /// </summary>
    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du;
        Au = au;
        await LoadAsync();
    }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand MoisEnCoursCommand { get; }
    public DelegateCommand MoisPasseCommand { get; }
    public DelegateCommand TroisMoisCommand { get; }
    public DelegateCommand AnneeCommand { get; }
    public DelegateCommand DouzeMoisCommand { get; }
    public DelegateCommand ReinitialiserFiltresCommand { get; }
    public DelegateCommand EffacerRechercheCommand { get; }
    public DelegateCommand RetirerFiltreEntreeCommand { get; }
    public DelegateCommand<MargeFournisseurRow> FiltrerFournisseurCommand { get; }
    public DelegateCommand<MargeEntreeRow> FiltrerEntreeCommand { get; }
    public DelegateCommand<LigneMargeEntree> OuvrirEntreeCommand { get; }
    public DelegateCommand OuvrirDetailsCommand { get; }

    #endregion
    #region Filtres

    private OptionMarge<bool?> _categorieSelectionnee;
    public OptionMarge<bool?> CategorieSelectionnee
    {
        get => _categorieSelectionnee;
        set { if (SetProperty(ref _categorieSelectionnee, value)) FiltrerSiActif(); }
    }

    private OptionMarge<FiltreStatutMarge> _statutSelectionne;
    public OptionMarge<FiltreStatutMarge> StatutSelectionne
    {
        get => _statutSelectionne;
        set { if (SetProperty(ref _statutSelectionne, value)) FiltrerSiActif(); }
    }

    private List<OptionMarge<Guid?>> _fournisseurs;
    public List<OptionMarge<Guid?>> Fournisseurs { get => _fournisseurs; set => SetProperty(ref _fournisseurs, value); }

    private OptionMarge<Guid?> _fournisseurSelectionne;
    public OptionMarge<Guid?> FournisseurSelectionne
    {
        get => _fournisseurSelectionne;
        set { if (SetProperty(ref _fournisseurSelectionne, value)) FiltrerSiActif(); }
    }

    private string _recherche = string.Empty;
    public string Recherche
    {
        get => _recherche;
        // Null is stored as an empty string, so Mots and DecrirePerimetre always get text.
        set { if (SetProperty(ref _recherche, value ?? string.Empty)) FiltrerSiActif(); }
    }

    private MargeEntreeRow? _entreeFiltree;
    public MargeEntreeRow? EntreeFiltree
    {
        get => _entreeFiltree;
        set
        {
            // Dependent labels are raised only when the value actually changed.
            if (!SetProperty(ref _entreeFiltree, value)) return;
            RaisePropertyChanged(nameof(HasEntreeFiltree));
            RaisePropertyChanged(nameof(EntreeFiltreeLibelle));
            FiltrerSiActif();
        }
    }

    public bool HasEntreeFiltree => EntreeFiltree is not null;
    public string? EntreeFiltreeLibelle => EntreeFiltree is null
        ? null
        : $"{EntreeFiltree.Piece} n° {EntreeFiltree.Numero} · {EntreeFiltree.Fournisseur} · {EntreeFiltree.DateEntree:dd/MM/yyyy}";

    private void FiltrerSiActif()
    {
        if (_suspendre || !_charge) return;
        AppliquerFiltres();
    }

    /// <summary>
    /// Without suspension each of the five assignments would recompute; a single AppliquerFiltres
    /// runs at the end, even before a first load, when _lignes is still empty.
    /// </summary>
    private void ReinitialiserFiltres()
    {
        _suspendre = true;
        CategorieSelectionnee = Categories[0];
        StatutSelectionne = Statuts[0];
        FournisseurSelectionne = TousFournisseurs;
        Recherche = string.Empty;
        EntreeFiltree = null;
        _suspendre = false;
        AppliquerFiltres();
    }

    #endregion
    #region État

    public const int OngletLots = 0, OngletEntrees = 1, OngletFournisseurs = 2;
    private int _ongletSelectionne;
    public int OngletSelectionne { get => _ongletSelectionne; set => SetProperty(ref _ongletSelectionne, value); }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private string? _erreur;
    public string? Erreur { get => _erreur; set { if (SetProperty(ref _erreur, value)) RaisePropertyChanged(nameof(HasErreur)); } }
    public bool HasErreur => !string.IsNullOrEmpty(Erreur);

    public SyntheseViewModel Synthese { get; } = new("Marges des entrées");

    #endregion
    #region Lignes filtrées

    private List<CarteMarge> _cartes = new();
    /// <summary>Cartes (explications en tête de chaque plage).</summary>
    public List<CarteMarge> Cartes { get => _cartes; set => SetProperty(ref _cartes, value); }

    private List<LigneMargeEntree> _lignes = new();
    private Dictionary<int, string> _textes = new();   // ligne → texte de recherche normalisé

    private List<LigneMargeEntree> _lots = new();
    public List<LigneMargeEntree> Lots { get => _lots; set => SetProperty(ref _lots, value); }

    private List<MargeEntreeRow> _entrees = new();
    public List<MargeEntreeRow> Entrees { get => _entrees; set => SetProperty(ref _entrees, value); }

    private List<MargeFournisseurRow> _parFournisseur = new();
    public List<MargeFournisseurRow> ParFournisseur { get => _parFournisseur; set => SetProperty(ref _parFournisseur, value); }

    #endregion
    #region Chargement et calcul

    /// <summary>
    /// Calls made during a load collapse into a single extra pass: the flag is cleared before each
    /// pass and the loop repeats while any call set it again.
    /// </summary>
    private async Task LoadAsync()
    {
        if (IsLoading) { _rechargerApres = true; return; }
        IsLoading = true;
        try
        {
            do
            {
                _rechargerApres = false;
                await ChargerUneFoisAsync();
            }
            while (_rechargerApres);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task ChargerUneFoisAsync()
    {
        Erreur = null;
        // Du goes through FormuleOfficine.ClampDuBi and the result is stored back; both bounds are
        // then cut to midnight and swapped locally if reversed, e.g. Du 10/05 and Au 01/05 query
        // 01/05 to 10/05 while the properties keep their order.
        Du = FormuleOfficine.ClampDuBi(Du);
        var du = (Du ?? DateTime.Today).Date;
        var au = (Au ?? DateTime.Today).Date;
        if (au < du) (du, au) = (au, du);

        List<LigneMargeEntree> lignes;
        try
        {
            // On failure the work continues with an empty list, so the tables empty out and the
            // supplier list shrinks to the “all” option.
            lignes = await _repo.ChargerAsync(du, au);
        }
        catch (Exception ex)
        {
            lignes = new List<LigneMargeEntree>();
            Erreur = "Les entrées n'ont pas pu être lues (base injoignable ?). Cliquer « Actualiser » pour réessayer. " + ex.Message;
        }

        // Options are grouped by FournisseurId, labelled from the first line of each group (blank
        // names become “(fournisseur inconnu)”) and sorted case-insensitively, with the “all”
        // option kept first.
        var options = new List<OptionMarge<Guid?>> { TousFournisseurs };
        options.AddRange(lignes
            .GroupBy(l => l.FournisseurId)
            .Select(g => new OptionMarge<Guid?>
            {
                Valeur = g.Key,
                Libelle = string.IsNullOrWhiteSpace(g.First().Fournisseur) ? "(fournisseur inconnu)" : g.First().Fournisseur,
            })
            .OrderBy(o => o.Libelle, StringComparer.CurrentCultureIgnoreCase));

        // Fields and bound properties are replaced on the dispatcher thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            _lignes = lignes;
            // Search text per LigneId is the normalized product and lot; for a repeated LigneId
            // only the first line counts.
            _textes = lignes
                .GroupBy(l => l.LigneId)
                .ToDictionary(g => g.Key, g => Normaliser(g.First().Produit + " " + g.First().Lot));
            _suspendre = true;
            // The previous supplier is kept by id if it still appears, otherwise the “all” option
            // is selected; an entry filter is dropped when the new range no longer holds that
            // entry.
            var choix = FournisseurSelectionne?.Valeur;
            Fournisseurs = options;
            FournisseurSelectionne = options.FirstOrDefault(o => o.Valeur == choix) ?? TousFournisseurs;
            if (EntreeFiltree is not null && !lignes.Any(l => l.EntreeId == EntreeFiltree.EntreeId))
                EntreeFiltree = null;
            _suspendre = false;
            // Must be set before AppliquerFiltres so later filter changes recompute.
            _charge = true;
            AppliquerFiltres();
        });
    }

    /// <summary>Périmètre retenu par les sélecteurs, avant le filtre de statut.</summary>
    private IEnumerable<LigneMargeEntree> Perimetre(IEnumerable<LigneMargeEntree> lignes)
    {
        // Every search word must appear as a substring of the line's normalized text, e.g. “hemo
        // 12” matches “HEMOFASTE LOT12”; with words present, a line with no stored text is
        // excluded.
        var cat = CategorieSelectionnee?.Valeur;
        var fourn = FournisseurSelectionne?.Valeur;
        var mots = Mots(Recherche);
        return lignes.Where(l =>
            (cat is null || l.EstParapharmacie == cat)
            && (fourn is null || l.FournisseurId == fourn)
            && (mots.Length == 0 || (_textes.TryGetValue(l.LigneId, out var t) && mots.All(t.Contains))));
    }

    private void AppliquerFiltres()
    {
        // Calcul en bloc sur le périmètre : le statut ne filtre pas les cartes.
        var perimetre = Perimetre(_lignes).ToList();
        // With no status selected, the Anomalies filter applies.
        var filtre = StatutSelectionne?.Valeur ?? FiltreStatutMarge.Anomalies;
        var lignes = perimetre.Where(l => AgregationsMarges.Retenir(l, filtre)).ToList();

        // Entrées et fournisseurs ne concernant QUE des lots retenus.
        var entreesRetenues = lignes.Select(l => l.EntreeId).ToHashSet();
        var fournisseursRetenus = lignes.Select(l => l.FournisseurId).ToHashSet();

        // With an entry filter, the lots of that entry come from the whole scope, regardless of
        // status.
        var lots = AgregationsMarges.ParLot(EntreeFiltree is null
            ? lignes
            : perimetre.Where(l => l.EntreeId == EntreeFiltree.EntreeId));

        // Entries and suppliers are aggregated over the whole scope, so their figures include lots
        // outside the status filter; the status only decides which rows are shown.
        var tousEntrees = AgregationsMarges.ParEntree(perimetre);
        var entrees = tousEntrees.Where(e => entreesRetenues.Contains(e.EntreeId)).ToList();

        var tousFournisseurs = AgregationsMarges.ParFournisseur(perimetre);
        var parFournisseur = tousFournisseurs.Where(f => fournisseursRetenus.Contains(f.FournisseurId)).ToList();

        Lots = lots;
        Entrees = entrees;
        ParFournisseur = parFournisseur;
        Cartes = ConstruireCartes(perimetre);

        // Counted over all loaded lines, not the scope: distinct products having a minimum.
        var nbMinimums = _lignes.Where(l => l.Minimum is not null).Select(l => l.ProduitId).Distinct().Count();
        var desc = DecrirePerimetre();
        // A builder delegate is handed to Synthese with the period label rather than a ready
        // result.
        Synthese.Publier(() => MargesEntreesSynthese.Construire(perimetre, tousFournisseurs, nbMinimums, desc), PeriodeLabel);
    }

    /// <summary>Cartes du périmètre, calculées une fois par recalcul.</summary>
    private static List<CarteMarge> ConstruireCartes(List<LigneMargeEntree> l)
    {
        int nb(StatutMarge s) => l.Count(x => x.Statut == s);
        // Real margins of lots sold at a loss are negative, so negating them gives a positive loss
        // amount.
        var manqueVenduAPerte = l.Where(x => x.Statut == StatutMarge.Negative).Sum(x => -x.MargeReelleLot);
        var manque = l.Sum(x => x.ManqueAGagner);
        // Cost is Qte × Net rounded to 2 decimals per lot, and real margin is summed over the same
        // lots with Net above 0; e.g. cost 1000 and margin 250 show “25 %”, and a zero cost shows
        // “—”, avoiding a division by zero.
        var cout = l.Where(x => x.Net > 0).Sum(x => Math.Round(x.Qte * x.Net, 2));
        var margeReelle = l.Where(x => x.Net > 0).Sum(x => x.MargeReelleLot);
        // Lots sold at a loss that still have stock.
        var restant = l.Count(x => x.Statut == StatutMarge.Negative && x.QteStock > 0);
        return new List<CarteMarge>
        {
            new() { Titre = "LOTS ANALYSÉS", Valeur = l.Count.ToString("N0", Fr),
                Detail = $"{l.Select(x => x.EntreeId).Distinct().Count():N0} entrées · {l.Select(x => x.FournisseurId).Distinct().Count():N0} fournisseurs" },
            new() { Titre = "VENDUS À PERTE", Valeur = nb(StatutMarge.Negative).ToString("N0", Fr),
                EstAlerte = nb(StatutMarge.Negative) > 0,
                Detail = restant > 0
                    ? $"{manqueVenduAPerte:N2} DA · {restant:N0} encore en stock"
                    : $"{manqueVenduAPerte:N2} DA" },
            new() { Titre = "SANS MARGE", Valeur = nb(StatutMarge.Nulle).ToString("N0", Fr),
                EstAlerte = nb(StatutMarge.Nulle) > 0,
                Detail = "Prix de vente = prix de revient" },
            new() { Titre = "SOUS LE MINIMUM", Valeur = nb(StatutMarge.SousMinimum).ToString("N0", Fr),
                EstAlerte = nb(StatutMarge.SousMinimum) > 0,
                Detail = "Marge saisie < minimum fixé" },
            new() { Titre = "SOUS L'HABITUELLE", Valeur = nb(StatutMarge.SousHabituelle).ToString("N0", Fr),
                Detail = "Parapharmacie, vs achats précédents" },
            new() { Titre = "MANQUE À GAGNER", Valeur = $"{manque:N2} DA",
                EstAlerte = manque > 0,
                Detail = cout > 0 ? $"Marge réelle {margeReelle / cout * 100:0.#} % du coût" : "—" },
        };
    }

    /// <summary>
    /// Returns null when no selector narrows the scope; otherwise the category, supplier and
    /// trimmed search are joined with commas.
    /// </summary>
    private string? DecrirePerimetre()
    {
        var parts = new List<string>();
        if (CategorieSelectionnee?.Valeur is not null) parts.Add(CategorieSelectionnee.Libelle);
        if (FournisseurSelectionne?.Valeur is not null) parts.Add("le fournisseur " + FournisseurSelectionne.Libelle);
        if (!string.IsNullOrWhiteSpace(Recherche)) parts.Add("« " + Recherche.Trim() + " »");
        return parts.Count > 0 ? string.Join(", ", parts) : null;
    }

    /// <summary>
    /// After normalization, text is split on spaces; empty text gives no words, which disables the
    /// search filter.
    /// </summary>
    private static string[] Mots(string? texte) => Normaliser(texte).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Majuscules, sans accents : « hémofaste » et « HEMOFASTE » matchent.</summary>
    internal static string Normaliser(string? texte)
    {
        // FormD splits accented letters into a base letter and a combining mark; the marks are
        // dropped and the rest upper-cased, so “é” becomes “E”.
        if (string.IsNullOrWhiteSpace(texte)) return string.Empty;
        var sb = new StringBuilder(texte.Length);
        foreach (var c in texte.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }

    #endregion

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Only the first visit loads; returning to the view keeps the current data and filters.
        if (_charge) return;
        try { await LoadAsync(); }
        catch (Exception ex) { Erreur = "Chargement impossible : " + ex.Message; }
    }

    /// <summary>
    /// Always true, so navigation reuses the existing instance and its state.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager!.RequestNavigate("TabRegion", "MargesEntreesView"));
    }

    /// <summary>
    /// Static sidebar entry that opens this view in TabRegion without parameters.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Marges des entrées",
        Icon1Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar2.png",
        ToolTip = "Contrôle les marges des lots entrés, par lot, par entrée et par fournisseur : lots à perte, sans marge, sous le minimum ou sous la marge habituelle"
    };
}
