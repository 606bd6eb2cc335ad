/*
 * Drives the purchase breakdown screen. Date shortcut commands set Du and Au and then call
 * LoadAsync. LoadAsync refreshes analytics, queries totals by type, supplier and month plus a
 * journal total in parallel, and computes each row's share and bar width. It then builds two pie
 * charts, assigns the results on the UI thread and publishes a synthesis. IsLoading together with
 * a pending flag ensures only one load runs at a time.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Modules.Statistiques.Synthese;
using System.Windows;

namespace DalvoNo.Modules.Statistiques.RepartitionAchats
{
    [SecureResource("RepartitionAchats")]
    public class RepartitionAchatsViewModel : BindableBase, INavigationAware
    {
        private readonly RepartitionAchatsRepository _repo;
        private readonly IAnalyticsOnDemandRefresher _refresher;

        public SyntheseViewModel Synthese { get; } = new("Répartition des achats");

        public RepartitionAchatsViewModel(RepartitionAchatsRepository repository, IAnalyticsOnDemandRefresher refresher)
        {
            _repo = repository;
            _refresher = refresher;
            // The default range runs from the first day of the current month to today.
            _du = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _au = DateTime.Today;

            // ObservesProperty re-evaluates CanExecute whenever IsLoading changes, so Refresh is
            // disabled during a load. The shortcut commands have no such guard and rely on
            // LoadAsync deferring the call.
            RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
                .ObservesProperty(() => IsLoading);
            AujourdHuiCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today, DateTime.Today));
            HierCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)));
            IlYA2JoursCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-2)));
            MoisEnCoursCommand = new DelegateCommand(async () => await SetRangeAsync(
                new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
            MoisPasseCommand = new DelegateCommand(async () =>
            {
                var firstOfThisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                // If today is 15 March, the first of the month minus one day is the last day of
                // February, so the range runs from 1 February to that day. In January the same
                // steps give December of the previous year.
                var lastDayPrevMonth = firstOfThisMonth.AddDays(-1);
                await SetRangeAsync(new DateTime(lastDayPrevMonth.Year, lastDayPrevMonth.Month, 1), lastDayPrevMonth);
            });
            AnneeCommand = new DelegateCommand(async () => await SetRangeAsync(
                new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
        }

        private DateTime? _du;
        public DateTime? Du
        {
            get => _du;
            // PeriodeLabel is computed from both dates, so its change notice is raised whenever
            // either date changes.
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
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        /// <summary>
        /// Set when a load is requested while another is running, and read once the current load's
        /// finally block has run.
        /// </summary>
        private bool _reloadPending;

        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand AujourdHuiCommand { get; }
        public DelegateCommand HierCommand { get; }
        public DelegateCommand IlYA2JoursCommand { get; }
        public DelegateCommand MoisEnCoursCommand { get; }
        public DelegateCommand MoisPasseCommand { get; }
        public DelegateCommand AnneeCommand { get; }

        private List<AchatTypeRow> _types = new();
        public List<AchatTypeRow> Types { get => _types; set => SetProperty(ref _types, value); }

        private List<AchatFournisseurRow> _fournisseurs = new();
        public List<AchatFournisseurRow> Fournisseurs { get => _fournisseurs; set => SetProperty(ref _fournisseurs, value); }

        private List<AchatMoisRow> _mois = new();
        public List<AchatMoisRow> Mois { get => _mois; set => SetProperty(ref _mois, value); }

        private PieChartData _pieType = new();
        public PieChartData PieType { get => _pieType; set => SetProperty(ref _pieType, value); }

        private PieChartData _pieFournisseur = new();
        public PieChartData PieFournisseur { get => _pieFournisseur; set => SetProperty(ref _pieFournisseur, value); }

        private string _totalStr = "0,00";
        public string TotalStr { get => _totalStr; set => SetProperty(ref _totalStr, value); }

        private async Task SetRangeAsync(DateTime du, DateTime au)
        {
            Du = du; Au = au;
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // A load already in progress defers this call: a shortcut clicked during a load sets
            // the dates and one more load runs once the current one ends.
            if (IsLoading) { _reloadPending = true; return; }
            IsLoading = true;
            try
            {
                // The refresh completes before any query starts.
                await _refresher.RefreshNowAsync();

                // Du may be adjusted here, and every later read uses the adjusted value. Null
                // dates fall back to today.
                Du = FormuleOfficine.ClampDuBi(Du);
                int duKey = RepartitionAchatsRepository.DateKey((Du ?? DateTime.Today).Date);
                int auKey = RepartitionAchatsRepository.DateKey((Au ?? DateTime.Today).Date);

                // The four queries start together. SafeAsync catches any exception, so a failed
                // query returns its fallback instead of aborting the whole load.
                var typesT = SafeAsync(() => _repo.GetParTypeAsync(duKey, auKey), new List<AchatTypeRow>());
                var fournT = SafeAsync(() => _repo.GetParFournisseurAsync(duKey, auKey), new List<AchatFournisseurRow>());
                var moisT = SafeAsync(() => _repo.GetParMoisAsync(duKey, auKey), new List<AchatMoisRow>());
                // The result is cast to nullable so that a failure yields null, which is distinct
                // from a zero total.
                var journalT = SafeAsync(async () => (decimal?)await _repo.GetTotalJournalAsync((Du ?? DateTime.Today).Date, (Au ?? DateTime.Today).Date), null);
                await Task.WhenAll(typesT, fournT, moisT, journalT);

                var types = typesT.Result;
                ComputeShare(types, x => x.Net, (x, pct, bw) => { x.Pourcent = pct; x.BarWidth = bw; });

                var fourn = fournT.Result;
                ComputeShare(fourn, x => x.Net, (x, pct, bw) => { x.Pourcent = pct; x.BarWidth = bw; });

                var mois = moisT.Result;
                ComputeShare(mois, x => x.Net, (x, pct, bw) => { x.Pourcent = pct; x.BarWidth = bw; });

                var pieType = PieBuilder.Build("RÉPARTITION DES ACHATS PAR TYPE DE PRODUIT",
                    types.Select(x => (x.Type, x.Net)));
                var pieFourn = PieBuilder.Build("RÉPARTITION DES ACHATS PAR FOURNISSEUR",
                    fourn.Select(x => (x.Fournisseur, x.Net)));

                // The displayed total is the sum of net amounts by type, not the journal total.
                decimal total = types.Sum(x => x.Net);
                // The bound properties are assigned through the dispatcher so they are set on the
                // UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Types = types;
                    Fournisseurs = fourn;
                    Mois = mois;
                    PieType = pieType;
                    PieFournisseur = pieFourn;
                    TotalStr = $"{total:N2}";
                });

                var duDate = (Du ?? DateTime.Today).Date;
                var auDate = (Au ?? DateTime.Today).Date;
                var totalJournal = journalT.Result;

                Synthese.Publier(() =>
                    RepartitionAchatsSynthese.Construire(types, fourn, mois, duDate, auDate, DateTime.Today, totalJournal), PeriodeLabel);
            }
            finally { IsLoading = false; }
            // This check sits after finally so that IsLoading is already false when the re-run
            // starts; otherwise the re-run would only set the flag again. The re-run uses the
            // latest Du and Au. It is not reached if the load threw.
            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadAsync();
            }
        }

        /// <summary>
        /// With nets of 50 and 150, the total is 200, giving 25% and 75%. The max is 150, so the
        /// bars are 120 and 360 pixels. A total or max of 0 or less gives 0.
        /// </summary>
        private static void ComputeShare<T>(List<T> rows, Func<T, decimal> value, Action<T, double, double> set)
        {
            decimal total = rows.Sum(value);
            decimal max = rows.Count > 0 ? rows.Max(value) : 0m;
            foreach (var r in rows)
            {
                double pct = total > 0 ? (double)(value(r) / total) * 100d : 0d;
                double bar = max > 0 ? (double)(value(r) / max) * 360d : 0d;
                set(r, pct, bar);
            }
        }

        /// <summary>
        /// Any exception at all is replaced by the fallback value.
        /// </summary>
        private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
        {
            try { return await f(); } catch { return fallback; }
        }

        /// <summary>
        /// A sidebar entry that navigates to this view in TabRegion, going through the UI
        /// dispatcher.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Répartition des achats",
            Icon1Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar2.png",
            ToolTip = "Ouvre la répartition des achats par type de produit, fournisseur et période"
        };
        private static async Task AppCommandAction()
            => await Application.Current.Dispatcher.InvokeAsync(()
                => DalvoNo.Modules.Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(RepartitionAchatsView)));

        /// <summary>
        /// Loads only when no type rows are held, so returning to a tab that already has data keeps
        /// it as it is.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (Types == null || Types.Count == 0)
                await LoadAsync();
        }
        /// <summary>
        /// This instance is reused for every navigation request.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }
    }
}
