/*
 * Loads a stock snapshot from a repository and shows it in a tab: valuation figures, lots near or
 * past expiry, stock-outs and dormant stock. Navigation or the Refresh command runs LoadAsync,
 * which starts four repository queries at once. Each query is wrapped so that a failure yields an
 * empty default. The results are assigned to bound properties on the UI thread and then passed to
 * the shared summary banner. The expiry list can be exported to CSV, a static sidebar command
 * opens the tab through region navigation, and the model classes pair raw values with preformatted
 * display strings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Export;
using DalvoNo.Modules.Statistiques.Synthese;
using System.Globalization;

namespace DalvoNo.Modules.Statistiques.Stock
{
    public partial class StockDashboardView : TabItem
    {
        public StockDashboardView()
        {
            InitializeComponent();
        }
    }

    [SecureResource("StatistiquesStock")]
    public class StockDashboardViewModel : BindableBase, INavigationAware
    {
        private readonly StockRepository _repo;

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        /// <summary>
        /// Created once with the screen title, then refilled on every load through Publier.
        /// </summary>
        public SyntheseViewModel Synthese { get; } = new("Stock & Péremption");

        private StockKpis _kpis = new();
        private List<LotPeremption> _peremption = new();
        private List<RuptureLigne> _ruptures = new();
        private List<DormantLigne> _dormants = new();

        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand ExporterPeremptionCommand { get; }

        private void ExporterPeremption()
        {
            // The suggested file name carries today's date as year, month and day digits; a null
            // path ends the export with nothing written.
            var path = ReportExporter.ChoisirFichier($"peremption-{DateTime.Today:yyyyMMdd}.csv");
            if (path == null) return;
            // Exports the list currently bound to the grid. Quantity gets up to two decimals and
            // value exactly two, both in the current culture, so the decimal separator follows the
            // user's locale.
            ReportExporter.ExportCsv(path,
                new[] { "Produit", "Lot", "Expiration", "État", "Quantité", "Valeur" }, Peremption,
                l => new[] { l.Produit, l.Lot, l.ExpirationStr, l.EtatStr,
                             l.Qte.ToString("0.##", CultureInfo.CurrentCulture),
                             l.Valeur.ToString("0.00", CultureInfo.CurrentCulture) },
                $"Lots à écouler (péremption) au {DateTime.Today:dd/MM/yyyy}");
        }

        public StockKpis Kpis { get => _kpis; set => SetProperty(ref _kpis, value); }
        public List<LotPeremption> Peremption { get => _peremption; set => SetProperty(ref _peremption, value); }
        public List<RuptureLigne> Ruptures { get => _ruptures; set => SetProperty(ref _ruptures, value); }
        public List<DormantLigne> Dormants { get => _dormants; set => SetProperty(ref _dormants, value); }

        public StockDashboardViewModel(StockRepository repository)
        {
            _repo = repository;
            // CanExecute is false while loading, and ObservesProperty re-evaluates it whenever
            // IsLoading changes, so the button greys out during a load.
            RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
                .ObservesProperty(() => IsLoading);
            ExporterPeremptionCommand = new DelegateCommand(ExporterPeremption);
        }

        private async Task LoadAsync()
        {
            // Stops a navigation and a Refresh from running two loads at once; the finally block
            // clears the flag even if a later step throws.
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                // All four queries start before any await, so they run concurrently. A failing
                // query leaves only its own section empty instead of aborting the whole load.
                var kpisT = SafeAsync(() => _repo.GetKpisAsync(), new StockKpis());
                var peremT = SafeAsync(() => _repo.GetPeremptionAsync(), new List<LotPeremption>());
                var ruptT = SafeAsync(() => _repo.GetRupturesAsync(), new List<RuptureLigne>());
                var dormT = SafeAsync(() => _repo.GetDormantsAsync(), new List<DormantLigne>());
                await Task.WhenAll(kpisT, peremT, ruptT, dormT);

                // SafeAsync catches every exception, so none of these tasks is faulted and reading
                // Result after WhenAll neither blocks nor throws.
                var kpis = kpisT.Result;
                var perem = peremT.Result;
                var rupt = ruptT.Result;
                var dorm = dormT.Result;

                // The four bound properties are set on the UI thread, whatever thread the
                // continuation resumed on.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Kpis = kpis;
                    Peremption = perem;
                    Ruptures = rupt;
                    Dormants = dorm;
                });

                // Builds the summary from the same local values just displayed. The lambda
                // overload turns an exception thrown by Construire into an empty banner.
                Synthese.Publier(
                    () => StockSynthese.Construire(kpis, perem, rupt, dorm),
                    $"Instantané du {DateTime.Today:dd/MM/yyyy}");
            }
            finally { IsLoading = false; }
        }

        private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
        {
            // Any exception, including one thrown synchronously by f, is swallowed and replaced by
            // the fallback; the error itself is not kept.
            try { return await f(); } catch { return fallback; }
        }

        /// <summary>
        /// Loads only while the snapshot counts zero references, as on first visit, so returning to
        /// the tab reuses the data. The Refresh command forces a new load.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Ne relance pas si l'instantané a déjà été chargé.
            if (Kpis == null || Kpis.NbReferences == 0)
                await LoadAsync();
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance on later navigations, which keeps the
        /// loaded snapshot between visits.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        public static AppCommand AppCommand
        {
            get;
            set;
        } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Stock & Péremption",
            Icon1Path = @"pack://application:,,,/Ressources/Icons/StockDashboardSidebar1.png",
            Icon2Path = @"pack://application:,,,/Ressources/Icons/StockDashboardSidebar2.png",
            ToolTip = @"Ouvre la valeur du stock, les lots proches de péremption, ruptures et stock dormant"
        };

        /// <summary>
        /// Navigation runs on the UI dispatcher and needs PrincipalViewModel.RegionManager to be
        /// set beforehand. It targets the view registered under its class name in the "TabRegion"
        /// region.
        /// </summary>
        private static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var region = PrincipalViewModel.RegionManager;
                region.RequestNavigate("TabRegion", nameof(StockDashboardView));
            });
        }
    }

    // ---- Modèles ----
    public class StockKpis
    {
        public decimal ValeurCout { get; set; }
        public decimal ValeurVente { get; set; }
        public int NbReferences { get; set; }
        public decimal ValeurPerimes { get; set; }
        public decimal ValeurProchePeremption { get; set; }
        public int NbRuptures { get; set; }
        /// <summary>
        /// Sale value minus cost value; for example, 150000 minus 100000 gives 50000. The Str
        /// properties use N0, so they show no decimals, with the culture's group separator before
        /// "DA".
        /// </summary>
        public decimal MargePotentielle => ValeurVente - ValeurCout;
        public string ValeurCoutStr => $"{ValeurCout:N0} DA";
        public string ValeurVenteStr => $"{ValeurVente:N0} DA";
        public string MargePotentielleStr => $"{MargePotentielle:N0} DA";
        public string ValeurPerimesStr => $"{ValeurPerimes:N0} DA";
        public string ValeurProcheStr => $"{ValeurProchePeremption:N0} DA";
    }

    public class LotPeremption
    {
        public string Produit { get; set; }
        public string Lot { get; set; }
        public DateTime Expiration { get; set; }
        public int JoursRestants { get; set; }
        public decimal Qte { get; set; }
        public decimal Valeur { get; set; }
        public bool EstPerime { get; set; }
        public string ExpirationStr => Expiration.ToString("dd/MM/yyyy");
        /// <summary>
        /// An expired lot shows PÉRIMÉ; otherwise the days left follow "J-", so 12 days gives
        /// "J-12".
        /// </summary>
        public string EtatStr => EstPerime ? "PÉRIMÉ" : $"J-{JoursRestants}";
        public string QteStr => $"{Qte:N0}";
        public string ValeurStr => $"{Valeur:N2}";
    }

    public class RuptureLigne
    {
        public string Produit { get; set; }
        public decimal QteStock { get; set; }
        public decimal Velocite { get; set; }
        public decimal UnitesVendues30J { get; set; }
        public decimal PointReappro { get; set; }
        public string QteStockStr => $"{QteStock:N0}";
        public string VenteStr => $"{UnitesVendues30J:N0}";
        public string SeuilStr => $"{PointReappro:N0}";
    }

    public class DormantLigne
    {
        public string Produit { get; set; }
        public decimal QteStock { get; set; }
        public decimal Valeur { get; set; }
        public DateTime? DerniereVente { get; set; }
        public string QteStockStr => $"{QteStock:N0}";
        public string ValeurStr => $"{Valeur:N2}";
        /// <summary>
        /// A null last-sale date reads "jamais".
        /// </summary>
        public string DerniereVenteStr => DerniereVente.HasValue ? DerniereVente.Value.ToString("dd/MM/yyyy") : "jamais";
    }
}
