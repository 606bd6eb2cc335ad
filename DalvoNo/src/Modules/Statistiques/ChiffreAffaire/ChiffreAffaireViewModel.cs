/*
 * Drives the turnover tab: it holds the chosen period and runs seven independent repository
 * queries for it in parallel. It computes percentages and bar widths for each result list off the
 * UI thread, then assigns the bound lists on the dispatcher and publishes the synthesis banner.
 * The period shortcut commands set Du and Au and reload, while RefreshCommand reloads the current
 * dates. LoadAsync is the single entry point for every load, and its IsLoading flag plus a
 * pending-reload flag serialize overlapping requests. Navigation triggers a load only when no hour
 * data is present yet.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Modules.Principal;
using System.Windows;

namespace DalvoNo.Modules.Statistiques.ChiffreAffaire;

[SecureResource("ChiffreAffaire")]
public class ChiffreAffaireViewModel : BindableBase, INavigationAware
{
    private readonly ChiffreAffaireRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;

    // ── Période ──────────────────────────────────────────────────────────
    private DateTime? _du;
    public DateTime? Du
    {
        get => _du;
        // Only a real change notifies, and PeriodeLabel is raised with it because the label is
        // computed from both dates and has no field of its own.
        set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
    }
    private DateTime? _au;
    public DateTime? Au
    {
        get => _au;
        set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
    }

    /// <summary>Synthèse du rapport (bandeau d'indicateurs) + son export (PDF / Excel).</summary>
    public SyntheseViewModel Synthese { get; } = new("Chiffre d'affaire");
    /// <summary>
    /// A null date formats as an empty string, so the label shows only the dash for an unset date.
    /// </summary>
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    // ── Etat ─────────────────────────────────────────────────────────────
    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    /// <summary>
    /// Set when LoadAsync is called during a running load; the running call checks it once it ends
    /// and reloads, so several calls during one load collapse into a single extra reload.
    /// </summary>
    private bool _rechargeDemandee;

    // ── Commandes ────────────────────────────────────────────────────────
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand AujourdHuiCommand { get; }
    public DelegateCommand HierCommand { get; }
    public DelegateCommand IlYA2JoursCommand { get; }
    public DelegateCommand MoisEnCoursCommand { get; }
    public DelegateCommand MoisPasseCommand { get; }

    public ChiffreAffaireViewModel(
        ChiffreAffaireRepository repository,
        IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;

        // The default period runs from the first of the current month to today; the fields are set
        // directly, so no change notification is raised during construction.
        var now = DateTime.Today;
        _du = new DateTime(now.Year, now.Month, 1);
        _au = now;

        // Disabled while a load runs, because ObservesProperty re-evaluates CanExecute each time
        // IsLoading changes. The shortcut commands have no such condition and rely on the guard
        // inside LoadAsync instead.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);

        // Raccourcis de période.
        AujourdHuiCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today, DateTime.Today));
        HierCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)));
        IlYA2JoursCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-2)));
        MoisEnCoursCommand = new DelegateCommand(async () => await SetRangeAsync(
            new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        MoisPasseCommand = new DelegateCommand(async () =>
        {
            // The day before the first of the current month is the last day of the previous month,
            // and that month's first day starts the range; in January this rolls back to December
            // of the previous year.
            var debut = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var finMois = debut.AddDays(-1);
            await SetRangeAsync(new DateTime(finMois.Year, finMois.Month, 1), finMois);
        });
    }

    // ── Résultats ────────────────────────────────────────────────────────
    private List<ProduitCaRow> _produits = [];
    public List<ProduitCaRow> Produits { get => _produits; set => SetProperty(ref _produits, value); }

    private List<MoisCaRow> _mois = [];
    public List<MoisCaRow> Mois { get => _mois; set => SetProperty(ref _mois, value); }

    private List<JourCaRow> _jours = [];
    public List<JourCaRow> Jours { get => _jours; set => SetProperty(ref _jours, value); }

    private List<HeureCaRow> _heures = [];
    public List<HeureCaRow> Heures { get => _heures; set => SetProperty(ref _heures, value); }

    private PieChartData _pieHeure = new();
    public PieChartData PieHeure { get => _pieHeure; set => SetProperty(ref _pieHeure, value); }

    private List<FournisseurCaRow> _fournisseurs = [];
    public List<FournisseurCaRow> Fournisseurs { get => _fournisseurs; set => SetProperty(ref _fournisseurs, value); }

    private string _fournisseursTotalStr = "0,00";
    public string FournisseursTotalStr { get => _fournisseursTotalStr; set => SetProperty(ref _fournisseursTotalStr, value); }

    private InstancesEnAttenteCa _instancesEnAttente = new();
    public InstancesEnAttenteCa InstancesEnAttente { get => _instancesEnAttente; set => SetProperty(ref _instancesEnAttente, value); }

    private UgVendues _ugVendues = new();
    public UgVendues UgVendues { get => _ugVendues; set => SetProperty(ref _ugVendues, value); }

    /// <summary>Vendu à — total de la colonne (texte pré-formaté, évite le soulignement « _ »).</summary>
    private string _fournisseursVenduStr = "0,00";
    public string FournisseursVenduStr { get => _fournisseursVenduStr; set => SetProperty(ref _fournisseursVenduStr, value); }

    /// <summary>
    /// Both dates are set before loading so the load reads the new range; if a load is already
    /// running, LoadAsync only flags a reload, which will then use these dates.
    /// </summary>
    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du;
        Au = au;
        await LoadAsync();
    }

    // ── Chargement ───────────────────────────────────────────────────────
    private async Task LoadAsync()
    {
        // Re-entry guard: a second call while loading returns at once, and a reload follows when
        // the running one ends, so a shortcut clicked mid-load still loads its dates.
        if (IsLoading) { _rechargeDemandee = true; return; }
        IsLoading = true;
        try
        {
            // Awaited before any query is started; an exception here is not caught by SafeAsync
            // and leaves through the finally, which still resets IsLoading.
            await _refresher.RefreshNowAsync();
            // The clamped start is written back to Du, so the query keys, PeriodeLabel and the
            // synthesis all use the adjusted date.
            Du = FormuleOfficine.ClampDuBi(Du);
            // A missing date falls back to today before conversion to the repository's integer
            // key.
            var du = ChiffreAffaireRepository.DateKey((Du ?? DateTime.Today).Date);
            var au = ChiffreAffaireRepository.DateKey((Au ?? DateTime.Today).Date);

            // Each query starts immediately and runs concurrently. SafeAsync turns any failure
            // into the given empty fallback, so one failing query empties only its own section.
            // The product query is capped at 200 rows but also returns the period total.
            var prodT = SafeAsync(() => _repo.GetParProduitAsync(du, au, 200), (Produits: [], Total: 0m));
            var moisT = SafeAsync(() => _repo.GetParMoisAsync(du, au), new List<MoisCaRow>());
            var jourT = SafeAsync(() => _repo.GetParJourAsync(du, au), new List<JourCaRow>());
            var heureT = SafeAsync(() => _repo.GetParHeureAsync(du, au), new List<HeureCaRow>());
            var fournT = SafeAsync(() => _repo.GetParFournisseurAsync(du, au), (Fournisseurs: [], Total: 0m));
            var instT = SafeAsync(() => _repo.GetInstancesEnAttenteAsync(du, au), new InstancesEnAttenteCa());
            var ugT = SafeAsync(() => _repo.GetUgVenduesAsync(du, au), new UgVendues());

            // SafeAsync never faults, so after WhenAll every task has completed and the .Result
            // reads below do not block.
            await Task.WhenAll(prodT, moisT, jourT, heureT, fournT, instT, ugT);

            // Calculs % / barres (CPU, pas d'accès BDD) — faits avant le saut de thread.
            // Le % par produit est rapporté au total de tous les produits de la période (le
            // contrôle affiche les seuls CA les plus élevés, mais le partage reste sur la
            // période entière).
            var (prod, totalProduits) = prodT.Result;
            // Passing totalProduits makes percentages relative to all products, not only the 200
            // returned. With a period total of 1000 and a row of 50, Pourcent is 5 even if the
            // returned rows sum to 400.
            ComputeShare(prod, p => p.CA, (p, pct, bw) => { p.Pourcent = pct; p.BarWidth = bw; },
                totalPeriode: totalProduits);
            var mois = moisT.Result;
            ComputeShare(mois, m => m.CA, (m, pct, bw) => { m.Pourcent = pct; m.BarWidth = bw; });
            var heures = heureT.Result;
            ComputeShare(heures, h => h.CA, (h, pct, bw) => { h.Pourcent = pct; h.BarWidth = bw; });
            var jours = jourT.Result;
            // Daily rows carry several CA columns, so they use a routine that gives each column
            // its own share.
            ComputeJourShares(jours);
            var (fourn, total) = fournT.Result;

            // Built from the hour rows after their shares are set, taking each tranche label with
            // its CA.
            var pie = PieBuilder.Build("RÉPARTITION DU CHIFFRE D'AFFAIRE PAR HEURE",
                heures.Select(h => (h.Tranche, h.CA)));

            // Bound properties are assigned on the UI thread in one synchronous block, so every
            // list of the new load is replaced together.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Produits = prod;
                Mois = mois;
                Jours = jours;
                Heures = heures;
                PieHeure = pie;
                Fournisseurs = fourn;
                FournisseursTotalStr = $"{total:N2}";
                // The Vendu total is summed here from the supplier rows, whereas the CA total
                // comes back from the repository alongside the rows.
                FournisseursVenduStr = $"{fourn.Sum(f => f.Vendu):N2}";
                InstancesEnAttente = instT.Result;
                UgVendues = ugT.Result;
            });

            // Synthèse publiée sur le thread courant (cf. SyntheseViewModel.Publier).
            var duSynthese = (Du ?? DateTime.Today).Date;
            var auSynthese = (Au ?? DateTime.Today).Date;
            Synthese.Publier(() => ChiffreAffaireSynthese.Construire(
                prod, totalProduits, mois, jours, heures, fourn,
                duSynthese, auSynthese, DateTime.Today), PeriodeLabel);
        }
        finally
        {
            // Reset in finally, so a thrown refresh or synthesis error still re-enables
            // RefreshCommand.
            IsLoading = false;
        }
        // Runs only after IsLoading is false; otherwise the recursive call would just set the flag
        // again and return.
        if (_rechargeDemandee) { _rechargeDemandee = false; await LoadAsync(); }
    }

    /// <summary>
    /// Percent is each row's share of total (or of totalPeriode when given), and bar width scales
    /// each row against the largest row up to 360. Example: CA values 300 and 150 give a total of
    /// 450, so 66.7 % and 33.3 %, with widths 360 and 180. A zero or negative total or max yields 0
    /// for every row, and an empty list sets nothing.
    /// </summary>
    private static void ComputeShare<T>(List<T> rows, Func<T, decimal> value, Action<T, double, double> set,
        decimal? totalPeriode = null)
    {
        var total = totalPeriode ?? rows.Sum(value);
        var max = rows.Count > 0 ? rows.Max(value) : 0m;
        foreach (var r in rows)
        {
            var pct = total > 0 ? (double)(value(r) / total) * 100.0 : 0.0;
            var bw = max > 0 ? (double)(value(r) / max) * 360.0 : 0.0;
            set(r, pct, bw);
        }
    }

    /// <summary>
    /// Pour chaque jour : part de chaque INDICATEUR (colonne) du CA — C.A global, conventions,
    /// ventes libres, CNAS, CASNOS, militaire — calculée indépendamment, plus une barre sur le
    /// CA journalier (par rapport au jour le plus fort).
    /// </summary>
    private static void ComputeJourShares(List<JourCaRow> jours)
    {
        // Each column keeps its own total, so a day's CNAS share is measured against all CNAS of
        // the period, not against the global CA. Example: two days with Cnas 20 and 60 give
        // PctCnas 25 and 75 whatever their CaGlobal.
        var totGlobal = jours.Sum(j => j.CaGlobal);
        var totConv = jours.Sum(j => j.Conventions);
        var totLibre = jours.Sum(j => j.VentesLibres);
        var totCnas = jours.Sum(j => j.Cnas);
        var totCasnos = jours.Sum(j => j.Casnos);
        var totMilit = jours.Sum(j => j.Militaire);
        var maxGlobal = jours.Count > 0 ? jours.Max(j => j.CaGlobal) : 0m;
        static double Pct(decimal v, decimal t) => t > 0 ? (double)(v / t) * 100.0 : 0.0;
        foreach (var j in jours)
        {
            j.PctGlobal = Pct(j.CaGlobal, totGlobal);
            j.PctConv = Pct(j.Conventions, totConv);
            j.PctLibre = Pct(j.VentesLibres, totLibre);
            j.PctCnas = Pct(j.Cnas, totCnas);
            j.PctCasnos = Pct(j.Casnos, totCasnos);
            j.PctMilit = Pct(j.Militaire, totMilit);
            j.BarWidth = maxGlobal > 0 ? (double)(j.CaGlobal / maxGlobal) * 360.0 : 0.0;
        }
    }

    /// <summary>
    /// Any exception, cancellation included, is swallowed and the fallback returned, so the
    /// returned task never faults and the error is not passed on.
    /// </summary>
    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); }
        catch { return fallback; }
    }

    // ── Navigation ───────────────────────────────────────────────────────
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loads only when no hour rows are present: on first navigation, or when the previous hour
        // query returned nothing or failed. Otherwise, returning to the tab keeps the displayed
        // results.
        if (Heures == null || Heures.Count == 0)
            await LoadAsync();
    }

    /// <summary>
    /// Always true, so navigating to this view again reuses the existing instance and its loaded
    /// data.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    // ── Commande régionale ───────────────────────────────────────────────
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Chiffre d'affaire",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ChiffreAffaireSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ChiffreAffaireSidebar2.png",
        ToolTip = "Ouvre le chiffre d'affaire par produit, mois, jour, heure et fournisseur"
    };

    /// <summary>
    /// Navigation is marshalled onto the UI dispatcher and asks the shared region manager to show
    /// ChiffreAffaireView in TabRegion.
    /// </summary>
    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ChiffreAffaireView");
        });
    }
}
