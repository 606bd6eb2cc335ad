/*
 * Shows one employee's sales performance over a chosen date range: KPIs, monthly revenue and
 * margin series, a category breakdown and a plain-language summary. Every load goes through
 * LoadAsync. It runs the on-demand analytics refresh, fills the employee list once, runs four
 * repository queries in parallel with an empty fallback for each, and assigns the results to bound
 * properties on the UI dispatcher. Selecting an employee, a period command and navigation all
 * funnel into LoadAsync. IsLoading and _reloadPending together turn a request made during a load
 * into one extra load afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Mvvm;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Dashboard;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Prism.Regions;

namespace DalvoNo.Modules.Statistiques.Employes;

[SecureResource("StatistiquesEmployes")]
public class FichePerfEmployeViewModel : BindableBase, INavigationAware
{
    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/FichePerfSidebar1.png";
    private readonly StatistiquesRepository _repo;
    /// <summary>
    /// Called once per employee-list query to get a fresh context, which the using declaration
    /// disposes when the query ends.
    /// </summary>
    private readonly Func<Models.AppDbContext> _ctxFactory;
    private readonly IAnalyticsOnDemandRefresher _refresher;
    /// <summary>
    /// Set to true before the query runs, so the list is fetched at most once per instance; if the
    /// query fails, SafeAsync yields an empty list and the collection keeps only the Id 0 entry.
    /// </summary>
    private bool _employesLoaded;
    /// <summary>
    /// Records that a load was requested while one was running; any number of such requests
    /// collapse into a single follow-up load.
    /// </summary>
    private bool _reloadPending;

    public SyntheseViewModel Synthese { get; } = new("Perf. employés");
    public ObservableCollection<EmployeItem> Employes { get; } = new();

    private DateTime? _du;
    /// <summary>
    /// Du and Au both raise PeriodeLabel because the label is computed from them on each read.
    /// </summary>
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    private DateTime? _au;
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    /// <summary>
    /// A null bound formats as empty text on its side of the dash.
    /// </summary>
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand CeMoisCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }
    public DelegateCommand AnneePrecedenteCommand { get; }
    public DelegateCommand DouzeMoisCommand { get; }

    private EmployeItem? _selectedEmploye;
    public EmployeItem? SelectedEmploye
    {
        get => _selectedEmploye;
        // Each new selection starts a fire-and-forget load; during a running load this only sets
        // _reloadPending.
        set { if (SetProperty(ref _selectedEmploye, value)) _ = LoadAsync(); }
    }

    private DashboardKpis _kpis = new();
    public DashboardKpis Kpis { get => _kpis; set => SetProperty(ref _kpis, value); }

    private List<SeriePoint> _caMensuel = new();
    public List<SeriePoint> CaMensuel { get => _caMensuel; set => SetProperty(ref _caMensuel, value); }

    private List<SeriePoint> _margeMensuelle = new();
    public List<SeriePoint> MargeMensuelle { get => _margeMensuelle; set => SetProperty(ref _margeMensuelle, value); }

    private List<RepartitionCategorie> _categories = new();
    public List<RepartitionCategorie> Categories { get => _categories; set => SetProperty(ref _categories, value); }

    public FichePerfEmployeViewModel(StatistiquesRepository repo, Func<Models.AppDbContext> ctxFactory,
        IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repo;
        _ctxFactory = ctxFactory ?? throw new ArgumentNullException(nameof(ctxFactory));
        _refresher = refresher ?? throw new ArgumentNullException(nameof(refresher));
        var today = DateTime.Today;
        // Default range is 1 January of the current year to today, the same range
        // CetteAnneeCommand sets.
        _du = new DateTime(today.Year, 1, 1);
        _au = today;
        // Only this command is disabled while loading; ObservesProperty re-evaluates CanExecute
        // whenever IsLoading changes, while the period commands rely on LoadAsync's queueing
        // instead.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);
        CeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        CetteAnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
        // Covers the whole previous calendar year: any day in year Y gives 1 January to 31
        // December of Y-1.
        AnneePrecedenteCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year - 1, 1, 1), new DateTime(DateTime.Today.Year - 1, 12, 31)));
        // AddMonths(-11) from the first of the current month gives twelve calendar months, e.g.
        // 15 March of the next year gives 1 April to 15 March.
        DouzeMoisCommand = new DelegateCommand(async () => { var d = DateTime.Today; d = new DateTime(d.Year, d.Month, 1).AddMonths(-11); await SetRangeAsync(d.Date, DateTime.Today); });
    }

    /// <summary>
    /// Fills Employes the first time a load runs and picks a default selection; later calls return
    /// at once.
    /// </summary>
    private async Task EnsureEmployesAsync()
    {
        if (_employesLoaded) return;
        _employesLoaded = true;
        var items = await SafeAsync(async () =>
        {
            // Lecture seule : AsNoTracking() pour ne pas peupler le
            // change-tracker du AppDbContext.
            using var ctx = _ctxFactory();
            // Sorted by Nom only; the label is "Nom Prenom" with a null part replaced by an empty
            // string, so a missing Prenom leaves a trailing space.
            return await ctx.Set<Models.EmployeSet>().AsNoTracking().OrderBy(e => e.Nom)
                .Select(e => new EmployeItem { Id = e.Id, Nom = (e.Nom ?? "") + " " + (e.Prenom ?? "") })
                .ToListAsync();
        }, new List<EmployeItem>());

        // La collection Employes est data-bindee par ItemsSource.
        // La mutation doit etre executee sur le thread UI, sinon WPF peut
        // declencher une exception de cross-thread sur ComboBox/ItemsControl.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Employes.Clear();
            // This Id 0 entry always comes first; LoadAsync passes its Id to the repository and
            // flags it as nonAttribue for the summary.
            Employes.Add(new EmployeItem { Id = 0, Nom = "Admin / non attribué" });
            foreach (var e in items) Employes.Add(e);

            // Because the Id 0 entry is always present, an unset selection becomes that entry;
            // writing the field skips the setter's LoadAsync call, so the change notification is
            // raised by hand.
            if (SelectedEmploye is null && Employes.Count > 0)
                _selectedEmploye = Employes[0];
            RaisePropertyChanged(nameof(SelectedEmploye));
        });
    }

    /// <summary>
    /// Both bounds are set before loading; if a load is already running, the queued reload reads Du
    /// and Au again and picks up this range.
    /// </summary>
    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du; Au = au;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Re-entry guard: a selection change or period button during a load is queued and
        // loaded once the current load ends.
        if (IsLoading) { _reloadPending = true; return; }
        IsLoading = true;
        try
        {
            // Unlike the repository queries, this call is not wrapped in SafeAsync, so an
            // exception here leaves LoadAsync through the finally block, which still clears
            // IsLoading.
            await _refresher.RefreshNowAsync(CancellationToken.None);
            await EnsureEmployesAsync();
            var emp = SelectedEmploye;
            // With no selection, the view is marked empty and nothing is queried.
            if (emp is null) { Application.Current.Dispatcher.Invoke(() => IsEmpty = true); return; }
            // Du is replaced by ClampDuBi before the keys are built; the Du setter refreshes
            // PeriodeLabel if the value changed.
            Du = FormuleOfficine.ClampDuBi(Du);
            DateTime today = DateTime.Today;
            // Each null bound falls back to today before DateKey turns the date into the
            // repository's key.
            var du = StatistiquesRepository.DateKey((Du ?? today).Date);
            var au = StatistiquesRepository.DateKey((Au ?? today).Date);

            var empId = emp.Id;
            // All four queries start before any is awaited; SafeAsync turns each failure into its
            // empty fallback, so WhenAll does not throw and a failing query blanks only its own
            // panel.
            var kpisT = SafeAsync(() => _repo.GetKpisEmployeAsync(du, au, empId), new DashboardKpis());
            var caT = SafeAsync(() => _repo.GetCAEmployeAsync(du, au, Granularite.Mois, empId), new SerieResultat());
            var margeT = SafeAsync(() => _repo.GetMargeEmployeAsync(du, au, Granularite.Mois, empId), new SerieResultat());
            var catsT = SafeAsync(() => _repo.GetRepartitionCategorieEmployeAsync(du, au, empId), new List<RepartitionCategorie>());
            await Task.WhenAll(kpisT, caT, margeT, catsT);

            var kpis = kpisT.Result;
            // Null point lists become empty lists so that Scale and the Count check below can run.
            var ca = caT.Result.Points ?? new List<SeriePoint>();
            var marge = margeT.Result.Points ?? new List<SeriePoint>();
            var cats = catsT.Result;

            ComparisonEngine.Scale(ca, 140);
            ComparisonEngine.Scale(marge, 140);

            // Assigned on the dispatcher because these properties are bound; IsEmpty is true only
            // when both counts are zero, e.g. NbVentes 0 with three CA points stays non-empty.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Kpis = kpis;
                CaMensuel = ca;
                MargeMensuelle = marge;
                Categories = cats;
                IsEmpty = kpis.NbVentes == 0 && ca.Count == 0;
            });

            // La visibilite des marges suit la permission "Marges" existante.
            bool margesVisibles;
            try
            {
                // The security service is resolved on each load; any resolution or permission
                // failure hides margins in the summary.
                var sec = Prism.Ioc.ContainerLocator.Container.Resolve<ISecurityService>();
                margesVisibles = sec.CanExecute("Marges", "Read");
            }
            catch { margesVisibles = false; }
            // Locals copied from this load keep the summary lambda tied to this employee and these
            // values whenever Publier runs it.
            var nomEmp = emp.Nom; var nonAttribue = emp.Id == 0;
            Synthese.Publier(() => FichePerfEmployeSynthese.Construire(nomEmp, nonAttribue, kpis, ca, cats, margesVisibles, DateTime.Today), nomEmp + " — " + PeriodeLabel);
        }
        finally
        {
            IsLoading = false;
            // IsLoading is cleared first so the queued reload passes the guard; the reload is
            // started without being awaited.
            if (_reloadPending) { _reloadPending = false; _ = LoadAsync(); }
        }
    }

    /// <summary>
    /// Any exception from the query, cancellation included, is swallowed and the given fallback is
    /// returned.
    /// </summary>
    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); } catch { return fallback; }
    }

    /// <summary>
    /// Loads on the first visit, or on a later visit when the last result had zero sales and no CA
    /// points.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (!_employesLoaded || (Kpis is not null && Kpis.NbVentes == 0 && CaMensuel.Count == 0))
            await LoadAsync();
    }
    /// <summary>
    /// The same instance is reused for every navigation to this view.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    // ------------------------------------------------------------------
    // AppCommand statique : bouton sidebar "Perf. employés".
    // ------------------------------------------------------------------
    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Perf. employés",
        Icon1Path = "pack://application:,,,/Ressources/Icons/FichePerfSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/FichePerfSidebar2.png",
        ToolTip = "Ouvre la fiche de performance individuelle par employé sélectionné",
    };

    /// <summary>
    /// Navigates the shared region manager's TabRegion to the view by its type name, on the UI
    /// dispatcher.
    /// </summary>
    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(FichePerfEmployeView)));
    }
}
