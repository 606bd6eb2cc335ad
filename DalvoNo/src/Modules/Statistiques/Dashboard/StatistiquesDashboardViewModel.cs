/*
 * Loads and holds the sales statistics dashboard for a date range. The range defaults to the
 * current year, and the preset commands change Du/Au before starting a load. LoadAsync refreshes
 * the analytics, runs every repository query at once with a fallback for each, and scales the
 * monthly series. It then assigns all bound properties on the UI dispatcher and publishes a
 * synthesis whose margin detail depends on a permission check. Navigation starts a load only while
 * no data is shown, and a load asked for during another is queued through _reloadPending.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Dashboard;

/// <summary>Tableau de bord des statistiques des ventes : KPI, CA et marge mensuels,
/// répartitions et classement. Ressource "Statistiques".</summary>
[SecureResource("Statistiques")]
public class StatistiquesDashboardViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Shared as Icon1Path of the sidebar command; the second icon is given inline.
    /// </summary>
    private const string SidebarIcon =
        "pack://application:,,,/Ressources/Icons/StatsDashboardSidebar1.png";

    /// <summary>Commande de la sidebar : ouvre le
    /// tableau de bord des statistiques des ventes.</summary>
    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Statistiques",
        Icon1Path = SidebarIcon,
        Icon2Path = "pack://application:,,,/Ressources/Icons/StatsDashboardSidebar2.png",
        ToolTip = "Ouvre le tableau de bord des ventes : KPI, tendance mensuelle et répartitions",
    };

    private readonly StatistiquesRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;

    public StatistiquesDashboardViewModel(StatistiquesRepository repository,
        IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;

        // The fields are set directly rather than through Du/Au, so the constructor raises no
        // change notifications.
        var today = DateTime.Today;
        _du = new DateTime(today.Year, 1, 1); // par défaut : l'année en cours
        _au = today;

        // ObservesProperty re-evaluates CanExecute whenever IsLoading changes, so refresh stays
        // disabled during a load. The preset commands have no such condition and rely on the guard
        // in LoadAsync.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);
        // DateTime.Today is read when the command runs, not when the view model is built, so a
        // view left open overnight still gets the current month.
        CeMoisCommand = new DelegateCommand(async () =>
            await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        CetteAnneeCommand = new DelegateCommand(async () =>
            await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
        // The whole previous calendar year, from 1 January to 31 December.
        AnneePrecedenteCommand = new DelegateCommand(async () =>
            await SetRangeAsync(new DateTime(DateTime.Today.Year - 1, 1, 1),
                new DateTime(DateTime.Today.Year - 1, 12, 31)));
        // AddMonths(-11) from the first of the current month spans twelve calendar months
        // counting the current one, e.g. from 01/03 to 15/02 of the next year.
        DouzeMoisCommand = new DelegateCommand(async () =>
            await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11), DateTime.Today));
    }

    /// <summary>
    /// Republished at the end of every completed load through Publier.
    /// </summary>
    public Synthese.SyntheseViewModel Synthese { get; } = new("Statistiques");
    // ---------- Filtres ----------
    private DateTime? _du;
    /// <summary>
    /// PeriodeLabel is recomputed from Du/Au, so it is notified only when the stored value actually
    /// changed.
    /// </summary>
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }

    private DateTime? _au;
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }

    /// <summary>
    /// A null Du or Au formats as an empty string, leaving only the dash and the other date.
    /// </summary>
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    // ---------- État ----------
    private bool _isLoading;
    /// <summary>
    /// Several calls made during one load collapse into a single reload, which uses whatever Du/Au
    /// hold when the running load ends.
    /// </summary>
    private bool _reloadPending;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand CeMoisCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }
    public DelegateCommand AnneePrecedenteCommand { get; }
    public DelegateCommand DouzeMoisCommand { get; }

    // ---------- Données ----------
    private DashboardKpis _kpis = new();
    public DashboardKpis Kpis { get => _kpis; set => SetProperty(ref _kpis, value); }

    private List<SeriePoint> _caMensuel = [];
    public List<SeriePoint> CaMensuel { get => _caMensuel; set => SetProperty(ref _caMensuel, value); }

    private List<SeriePoint> _margeMensuelle = [];
    public List<SeriePoint> MargeMensuelle { get => _margeMensuelle; set => SetProperty(ref _margeMensuelle, value); }

    private List<RepartitionCanal> _canaux = [];
    public List<RepartitionCanal> Canaux { get => _canaux; set => SetProperty(ref _canaux, value); }

    private List<RepartitionCategorie> _categories = [];
    public List<RepartitionCategorie> Categories { get => _categories; set => SetProperty(ref _categories, value); }

    private InstancesEnAttenteCa _instancesEnAttente = new();
    public InstancesEnAttenteCa InstancesEnAttente { get => _instancesEnAttente; set => SetProperty(ref _instancesEnAttente, value); }

    private UgVendues _ugVendues = new();
    public UgVendues UgVendues { get => _ugVendues; set => SetProperty(ref _ugVendues, value); }

    private List<VenteFournisseurRow> _fournisseurs = [];
    public List<VenteFournisseurRow> Fournisseurs { get => _fournisseurs; set => SetProperty(ref _fournisseurs, value); }
    private List<LeaderboardLigne> _leaderboard = [];
    public List<LeaderboardLigne> Leaderboard { get => _leaderboard; set => SetProperty(ref _leaderboard, value); }

    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du;
        Au = au;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Re-entrancy guard: a preset clicked while a load is running changes Du/Au, and the load
        // is run again with the new range once the current one ends.
        if (IsLoading) { _reloadPending = true; return; }
        IsLoading = true;
        try
        {
            // Runs before any query so the queries read refreshed analytics. It is not wrapped by
            // SafeAsync, so if it throws, no query runs.
            await _refresher.RefreshNowAsync();
            // Goes through the Du setter, so a changed value also updates PeriodeLabel on screen.
            Du = FormuleOfficine.ClampDuBi(Du);
            // A null bound falls back to today for the repository key.
            var du = StatistiquesRepository.DateKey((Du ?? DateTime.Today).Date);
            var au = StatistiquesRepository.DateKey((Au ?? DateTime.Today).Date);
            // These bounds and the label are snapshotted before any await, so a preset clicked
            // mid-load cannot change what this load's synthesis reports.
            var duSynthese = (Du ?? DateTime.Today).Date;
            var auSynthese = (Au ?? DateTime.Today).Date;
            var periodeLabel = PeriodeLabel;

            // All nine tasks start before any await, so the queries overlap. Each failure yields
            // only that part's empty fallback, and the other parts still display.
            var kpisT = SafeAsync(() => _repo.GetKpisAsync(du, au), new DashboardKpis());
            var caT = SafeAsync(() => _repo.GetCAAsync(du, au, Granularite.Mois), new SerieResultat());
            var margeT = SafeAsync(() => _repo.GetMargeAsync(du, au, Granularite.Mois), new SerieResultat());
            var canauxT = SafeAsync(() => _repo.GetRepartitionCanalAsync(du, au), new List<RepartitionCanal>());
            var catsT = SafeAsync(() => _repo.GetRepartitionCategorieAsync(du, au), new List<RepartitionCategorie>());
            var leaderT = SafeAsync(() => _repo.GetLeaderboardAsync(du, au, Mesure.CA), new List<LeaderboardLigne>());
            var fournT = SafeAsync(() =>
                _repo.GetRepartitionFournisseurAsync(du, au, 10), new List<VenteFournisseurRow>());
            var instT = SafeAsync(() => _repo.GetInstancesEnAttenteAsync(du, au), new InstancesEnAttenteCa());
            var ugT = SafeAsync(() => _repo.GetUgVenduesAsync(du, au), new UgVendues());

            // SafeAsync catches every query failure, so WhenAll completes normally. The later
            // .Result reads do not block because every task has finished.
            await Task.WhenAll(kpisT, caT, margeT, canauxT, catsT, leaderT, fournT, instT, ugT);
            var kpis = kpisT.Result;
            // A null Points list becomes empty so that Scale and the Count check below can rely on
            // a list.
            var ca = caT.Result.Points ?? [];
            var marge = margeT.Result.Points ?? [];
            var canaux = canauxT.Result;
            var cats = catsT.Result;
            var leader = leaderT.Result;
            // Mise à l'échelle des séries mensuelles sur 140 px avant l'affichage.
            ComparisonEngine.Scale(ca, 140);
            ComparisonEngine.Scale(marge, 140);

            // Invoke is synchronous, so all bound properties are set on the UI thread before the
            // synthesis step starts.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Kpis = kpis;
                CaMensuel = ca;
                MargeMensuelle = marge;
                Canaux = canaux;
                Categories = cats;
                Fournisseurs = fournT.Result;
                InstancesEnAttente = instT.Result;
                UgVendues = ugT.Result;
                Leaderboard = leader;
                // Empty only when both conditions hold; zero sales with some monthly CA points
                // still counts as data.
                IsEmpty = kpis.NbVentes == 0 && ca.Count == 0;
            });

            bool voirMarges;
            // Any failure, while resolving the service or while checking, is treated as no access,
            // so the synthesis is built without margins.
            try
            {
                var sc = Prism.Ioc.ContainerLocator.Container.Resolve<ISecurityService>();
                voirMarges = sc.CanExecute("Marges", "Read");
            }
            catch { voirMarges = false; }
            // Le builder prend les bornes et le libellé figés au début du chargement → la
            // synthèse est republiée à chaque rafraîchissement.
            Synthese.Publier(
                () => StatistiquesDashboardSynthese.Construire(
                    kpis, ca, marge, canaux, cats, leader,
                    duSynthese, auSynthese, DateTime.Today, voirMarges),
                periodeLabel);
        }
        finally
        {
            // Reset in finally so an exception cannot leave RefreshCommand disabled permanently.
            IsLoading = false;
        }
        // Checked only after IsLoading is false; otherwise the nested LoadAsync would hit the
        // guard and just set the flag again.
        if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
    }

    /// <summary>
    /// The call to f sits inside the try, so an exception thrown before the task is returned is
    /// swallowed as well. The caller never sees the error, only the fallback.
    /// </summary>
    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); }
        catch { return fallback; }
    }

    /// <summary>
    /// Async void because INavigationAware returns void. Returning to a tab that already shows data
    /// keeps it, while a view with no sales and no CA reloads on every visit.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (Kpis == null || (Kpis.NbVentes == 0 && CaMensuel.Count == 0))
            await LoadAsync();
    }

    /// <summary>
    /// Returning true lets Prism reuse this instance for every navigation to the view, which keeps
    /// loaded data between visits.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    /// <summary>
    /// Marshalled to the dispatcher because the static command may run off the UI thread; the
    /// target is the view's type name in the TabRegion region.
    /// </summary>
    private static async Task AppCommandAction() =>
        await Application.Current.Dispatcher.InvokeAsync(() =>
            DalvoNo.Modules.Principal.PrincipalViewModel.RegionManager.RequestNavigate(
                "TabRegion", nameof(StatistiquesDashboardView)));
}
