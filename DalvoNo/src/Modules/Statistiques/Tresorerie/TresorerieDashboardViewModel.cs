/*
 * Loads cash-flow indicators, per-closing cash gaps and per-employee gaps for a date window and
 * exposes them as bindable properties. The period commands set Du and Au, then call LoadAsync,
 * which runs the three repository queries concurrently, assigns the results on the UI dispatcher
 * and publishes a summary through Synthese. IsLoading and _reloadPending act as a gate: only one
 * load runs at a time, and requests made meanwhile are replayed once afterward.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Synthese;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Statistiques.Tresorerie
{
    /// <summary>
    /// Tableau de bord "Trésorerie & caisse" :
    /// encaissements/décaissements ventilés espèces/TPE, crédit accordé, écarts
    /// de session — par clôture ET agrégés par employé, sur la fenêtre du filtre
    /// global.
    /// </summary>
    [SecureResource(ModuleResources.StatistiquesTresorerie)]
    public class TresorerieDashboardViewModel : BindableBase, INavigationAware
    {
        private readonly TresorerieRepository _repo;

        private DateTime? _du;
        private DateTime? _au;
        private bool _isLoading;
        /// <summary>
        /// Set when LoadAsync is called during a load; several such calls collapse into a single
        /// replay.
        /// </summary>
        private bool _reloadPending;
        private TresorerieKpis _kpis = new();
        private List<EcartSession> _ecartsSession = new();
        private List<EcartEmploye> _ecartsEmploye = new();

        /// <summary>Synthese interne publiee dans le panneau 3 de la vue.</summary>
        public SyntheseViewModel Synthese { get; } = new SyntheseViewModel("Trésorerie & caisse");

        public TresorerieDashboardViewModel(TresorerieRepository repository)
        {
            _repo = repository;

            var today = DateTime.Today;
            _du = new DateTime(today.Year, today.Month, 1);
            _au = today;

            // Disabled while IsLoading is true, and ObservesProperty re-evaluates CanExecute when
            // IsLoading changes. The period commands have no such guard and rely on the
            // pending-reload gate in LoadAsync.
            RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
                .ObservesProperty(() => IsLoading);
            CeMoisCommand = new DelegateCommand(async () =>
                await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
            MoisPrecedentCommand = new DelegateCommand(async () =>
            {
                // Start is day 1 of the previous month, and end is start plus one month minus one
                // day, which is that month's last day. For a 30-day month this gives days 1 to 30.
                var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var start = first.AddMonths(-1);
                var end = start.AddMonths(1).AddDays(-1);
                await SetRangeAsync(start, end);
            });
            CetteAnneeCommand = new DelegateCommand(async () =>
                await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
            ExporterEcartsCommand = new DelegateCommand(ExporterEcarts);
        }

        public DelegateCommand ExporterEcartsCommand { get; }

        private void ExporterEcarts()
        {
            // When ChoisirFichier returns null, nothing is exported. The suggested name embeds Du
            // and Au as yyyyMMdd, and a null date leaves its segment empty.
            var file = DalvoNo.Modules.Statistiques.Export.ReportExporter.ChoisirFichier(
                $"ecarts-caisse-{Du:yyyyMMdd}-{Au:yyyyMMdd}.csv");
            if (file == null)
                return;

            // Exports the rows held in EcartsSession, which are the last loaded result, not a
            // fresh query. Amounts use two decimals with the current culture's separator.
            DalvoNo.Modules.Statistiques.Export.ReportExporter.ExportCsv(file,
                new[] { "Clôture", "Employé", "Poste", "Théorique", "Réel", "Écart" },
                EcartsSession,
                s => new[]
                {
                    s.Date,
                    s.Employe,
                    s.Poste.ToString(),
                    s.Theorique.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture),
                    s.Reel.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture),
                    s.Ecart.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)
                },
                $"Écarts de caisse du {Du:dd/MM/yyyy} au {Au:dd/MM/yyyy}");
        }

        public DateTime? Du
        {
            get => _du;
            set
            {
                if (SetProperty(ref _du, value))
                    RaisePropertyChanged(nameof(PeriodeLabel));
            }
        }

        public DateTime? Au
        {
            get => _au;
            set
            {
                if (SetProperty(ref _au, value))
                    RaisePropertyChanged(nameof(PeriodeLabel));
            }
        }

        public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand CeMoisCommand { get; }
        public DelegateCommand MoisPrecedentCommand { get; }
        public DelegateCommand CetteAnneeCommand { get; }

        public TresorerieKpis Kpis
        {
            get => _kpis;
            set => SetProperty(ref _kpis, value);
        }

        public List<EcartSession> EcartsSession
        {
            get => _ecartsSession;
            set => SetProperty(ref _ecartsSession, value);
        }

        public List<EcartEmploye> EcartsEmploye
        {
            get => _ecartsEmploye;
            set => SetProperty(ref _ecartsEmploye, value);
        }

        private async Task SetRangeAsync(DateTime du, DateTime au)
        {
            Du = du;
            Au = au;
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            // A request arriving during a load is deferred and replayed once the current load ends.
            if (IsLoading)
            {
                _reloadPending = true;
                return;
            }
            IsLoading = true;
            try
            {
                // Bornes : du = minuit, au = fin du jour INCLUSIF
                // = (au + 1 jour) minuit (borne exclusive interne).
                Du = FormuleOfficine.ClampDuBi(Du);
                // Null bounds fall back to today, and Date drops any time of day, so both bounds
                // start at midnight.
                var duLocal = (Du ?? DateTime.Today).Date;
                var auLocal = (Au ?? DateTime.Today).Date;
                var duUtc = DateTime.SpecifyKind(duLocal, DateTimeKind.Unspecified);
                // The upper bound is midnight of the day after Au and serves as an exclusive
                // limit, so Au on day D covers all of D up to D+1 00:00. Both values are only
                // marked Unspecified, not converted.
                var auUtc = DateTime.SpecifyKind(auLocal.AddDays(1), DateTimeKind.Unspecified);
                // Captured before the awaits so the summary is labelled with the window that was
                // queried, even if Du or Au change during the load.
                var periode = PeriodeLabel;

                // The three queries start together. Each is wrapped in SafeAsync, so a failing one
                // yields its empty fallback and WhenAll does not throw. Reading Result afterwards
                // does not block.
                var kpisTask = SafeAsync(() => _repo.GetKpisAsync(duUtc, auUtc), new TresorerieKpis());
                var sessTask = SafeAsync(() => _repo.GetEcartsSessionAsync(duUtc, auUtc), new List<EcartSession>());
                var empTask = SafeAsync(() => _repo.GetEcartsEmployeAsync(duUtc, auUtc), new List<EcartEmploye>());
                await Task.WhenAll(kpisTask, sessTask, empTask);

                var kpis = kpisTask.Result;
                var sess = sessTask.Result;
                var emp = empTask.Result;

                // Mutations + Synthese sur le thread UI (memes conventions que
                // SessionsDashboardViewModel).
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Kpis = kpis;
                    EcartsSession = sess;
                    EcartsEmploye = emp;
                });

                // The summary is built from the same local results just assigned, not by reading
                // the properties back.
                Synthese.Publier(
                    () => TresorerieSynthese.Construire(kpis, sess, emp),
                    periode);
            }
            finally
            {
                // Cleared before the replay check so the recursive LoadAsync passes its own
                // IsLoading gate.
                IsLoading = false;
                if (_reloadPending)
                {
                    // Reset before replaying, so requests that arrive during the replay set it
                    // again and cause one more replay.
                    _reloadPending = false;
                    await LoadAsync();
                }
            }
        }

        /// <summary>Execute une requete dashboard ; si une requete echoue,
        /// le panneau correspondant reste vide plutot que de faucher
        /// les autres en cascade.</summary>
        private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
        {
            // Any exception is swallowed and replaced by the fallback; nothing is logged here.
            try { return await f(); }
            catch { return fallback; }
        }

        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Loads on navigation only when no data appears loaded, so a window with zero sessions
            // and zero receipts reloads on each visit.
            if (Kpis == null || (Kpis.NbSessions == 0 && Kpis.Encaissements == 0m))
                await LoadAsync();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        private static async Task AppCommandAction()
        {
            // Navigation is requested on the UI dispatcher through the static region manager,
            // targeting the view by its type name.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(TresorerieDashboardView)));
        }

        /// <summary>
        /// A static sidebar entry shared by all instances; invoking it opens this dashboard's tab.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Trésorerie & caisse",
            Icon1Path = "pack://application:,,,/Ressources/Icons/TresorerieDashboardSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/TresorerieDashboardSidebar2.png",
            ToolTip = "Ouvre les flux de caisse et les écarts de session par employé"
        };
    }
}
