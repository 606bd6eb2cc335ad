/*
 * Loads per-supplier stock rows and turns them into a table plus seven pie charts, one per stock
 * column. LoadAsync runs on the refresh command, or on navigation while no rows are held yet. It
 * fetches the rows, builds each chart with BuildPie and ArcPath (the same steps as
 * PieBuilder.Build), and assigns the results on the UI dispatcher. It then passes the rows to the
 * embedded summary view model. IsLoading blocks overlapping loads and disables the refresh command
 * while one runs. The static AppCommand opens the view by navigating the tab region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DalvoNo.Core.Base;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.StockFournisseur;

/// <summary>
/// VM du tableau de bord "Stock par fournisseur" : 7 camemberts + tableau croisé.
/// </summary>
[SecureResource("StockFournisseur")]
public class StockFournisseurViewModel : BindableBase, INavigationAware
{
    private readonly StockFournisseurRepository _repo;
    private bool _isLoading;

    public StockFournisseurViewModel(StockFournisseurRepository repository)
    {
        _repo = repository;
        // ObservesProperty re-evaluates CanExecute whenever IsLoading changes, so the refresh
        // button is disabled for the length of a load.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);
    }

    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public Synthese.SyntheseViewModel Synthese { get; } = new("Stock par fournisseur");

    public DelegateCommand RefreshCommand { get; }

    /// <summary>
    /// The list is replaced as a whole on each load rather than changed in place, so SetProperty
    /// raises the change notification the table binding needs.
    /// </summary>
    private List<StockFournisseurRow> _rows = new();
    public List<StockFournisseurRow> Rows { get => _rows; set => SetProperty(ref _rows, value); }

    /// <summary>
    /// Each chart starts as an empty PieChartData, so bindings see HasData false before the first
    /// load finishes.
    /// </summary>
    private PieChartData _pieGlobal = new();
    public PieChartData PieGlobal { get => _pieGlobal; set => SetProperty(ref _pieGlobal, value); }
    private PieChartData _pieBl = new();
    public PieChartData PieBl { get => _pieBl; set => SetProperty(ref _pieBl, value); }
    private PieChartData _pieFacture = new();
    public PieChartData PieFacture { get => _pieFacture; set => SetProperty(ref _pieFacture, value); }
    private PieChartData _pieMedFact = new();
    public PieChartData PieMedFact { get => _pieMedFact; set => SetProperty(ref _pieMedFact, value); }
    private PieChartData _pieParaFact = new();
    public PieChartData PieParaFact { get => _pieParaFact; set => SetProperty(ref _pieParaFact, value); }
    private PieChartData _pieMedBl = new();
    public PieChartData PieMedBl { get => _pieMedBl; set => SetProperty(ref _pieMedBl, value); }
    private PieChartData _pieParaBl = new();
    public PieChartData PieParaBl { get => _pieParaBl; set => SetProperty(ref _pieParaBl, value); }

    /// <summary>
    /// Colors are handed out by rank within each chart and wrap after the last entry, so the same
    /// supplier can get different colors in different charts.
    /// </summary>
    private static readonly System.Windows.Media.Color[] Palette =
    [
        System.Windows.Media.Color.FromRgb(0x60, 0xA5, 0xFA),
        System.Windows.Media.Color.FromRgb(0xF9, 0x73, 0x16),
        System.Windows.Media.Color.FromRgb(0x34, 0xD3, 0x99),
        System.Windows.Media.Color.FromRgb(0xF4, 0x72, 0xB6),
        System.Windows.Media.Color.FromRgb(0xA7, 0x8B, 0xFA),
        System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24),
        System.Windows.Media.Color.FromRgb(0x22, 0xD3, 0xEE),
        System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44),
        System.Windows.Media.Color.FromRgb(0x84, 0xCC, 0x16),
        System.Windows.Media.Color.FromRgb(0x14, 0xB8, 0xA6),
        System.Windows.Media.Color.FromRgb(0xA3, 0xE6, 0x35),
        System.Windows.Media.Color.FromRgb(0xFC, 0xA5, 0xA5),
        System.Windows.Media.Color.FromRgb(0x93, 0xC5, 0xFD),
        System.Windows.Media.Color.FromRgb(0xFD, 0xBA, 0x74),
        System.Windows.Media.Color.FromRgb(0x6E, 0xE7, 0xB7),
        System.Windows.Media.Color.FromRgb(0xF0, 0xAB, 0xFC),
        System.Windows.Media.Color.FromRgb(0xC4, 0xB5, 0xFD),
        System.Windows.Media.Color.FromRgb(0xFD, 0xE0, 0x47),
        System.Windows.Media.Color.FromRgb(0x67, 0xE8, 0xF9),
        System.Windows.Media.Color.FromRgb(0xBE, 0xF2, 0x64)
    ];

    private async Task LoadAsync()
    {
        // CanExecute only guards the command; OnNavigatedTo calls this method directly, so the
        // flag is checked here as well.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            List<StockFournisseurRow> rows;
            // If the repository throws, the exception is dropped and an empty list is used, so the
            // table and all charts show as empty.
            try { rows = await _repo.GetStockParFournisseurAsync(); }
            catch { rows = new List<StockFournisseurRow>(); }

            // A supplier whose value is zero or negative in a column is left out of that chart
            // only; it still appears in the table and in the other charts.
            PieChartData pGlobal = BuildPie("STOCK GLOBAL", rows, r => r.StockGlob);
            PieChartData pBl = BuildPie("STOCK BL", rows, r => r.TotalBl);
            PieChartData pFact = BuildPie("STOCK FACTURE", rows, r => r.TotalFact);
            PieChartData pMedFact = BuildPie("MÉDICAMENT FACTURÉ", rows, r => r.TotFMed);
            PieChartData pParaFact = BuildPie("PARAPHARMACIE FACTURÉE", rows, r => r.TotFPara);
            PieChartData pMedBl = BuildPie("MÉDICAMENT BL", rows, r => r.TotBMed);
            PieChartData pParaBl = BuildPie("PARAPHARMACIE BL", rows, r => r.TotBPara);

            // The setters run on the UI thread whichever thread the await resumed on. The brushes
            // and geometries were frozen so they can cross threads.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Rows = rows;
                PieGlobal = pGlobal;
                PieBl = pBl;
                PieFacture = pFact;
                PieMedFact = pMedFact;
                PieParaFact = pParaFact;
                PieMedBl = pMedBl;
                PieParaBl = pParaBl;
            });
            // The summary receives the same rows, and its caption stamps the current local time as
            // the moment of the snapshot.
            Synthese.Publier(() => StockFournisseurSynthese.Construire(rows),
                $"Instantané du {DateTime.Now:dd/MM/yyyy HH:mm}");
        }
        finally
        {
            // Runs even when chart building or publishing throws, so the refresh command is
            // enabled again.
            IsLoading = false;
        }
    }

    private static PieChartData BuildPie(string titre, IEnumerable<StockFournisseurRow> rows,
        Func<StockFournisseurRow, decimal> selector)
    {
        // The tuple's first element takes the name Fournisseur from the property it reads, which
        // is why the label below is data[i].Fournisseur.
        var data = rows.Select(r => (r.Fournisseur, Valeur: selector(r)))
            .Where(x => x.Valeur > 0)
            .OrderByDescending(x => x.Valeur)
            .ToList();
        decimal total = data.Sum(x => x.Valeur);
        double angle = -90;
        var slices = new List<PieSlice>();
        for (int i = 0; i < data.Count; i++)
        {
            // The decimal division happens before the cast to double. Example: 50 out of a total
            // of 200 gives 0.25, which is a 90-degree wedge.
            double frac = total > 0 ? (double)(data[i].Valeur / total) : 0;
            double start = angle;
            double end = angle + frac * 360;
            var fill = new System.Windows.Media.SolidColorBrush(Palette[i % Palette.Length]);
            fill.Freeze();
            // data.Count == 1 makes a single supplier draw as a full disk rather than an empty
            // zero-length arc.
            var geom = System.Windows.Media.Geometry.Parse(ArcPath(160, 160, 150, start, end, data.Count == 1));
            geom.Freeze();
            slices.Add(new PieSlice
            {
                Geometry = geom,
                Fill = fill,
                Label = data[i].Fournisseur,
                Valeur = data[i].Valeur,
                Pourcent = frac * 100
            });
            angle = end;
        }
        return new PieChartData { Titre = titre, Slices = slices };
    }

    /// <summary>Chemin SVG d'un secteur circulaire (ou disque plein si une seule tranche).</summary>
    private static string ArcPath(double cx, double cy, double r, double a0Deg, double a1Deg, bool full)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (full || (a1Deg - a0Deg) >= 359.999)
        {
            // cercle complet : deux demi-arcs
            double x0 = cx - r, x1 = cx + r;
            return string.Format(inv, "M {0},{1} A {2},{2} 0 1 1 {3},{1} A {2},{2} 0 1 1 {0},{1} Z",
                x0, cy, r, x1);
        }
        double a0 = a0Deg * Math.PI / 180, a1 = a1Deg * Math.PI / 180;
        double x0d = cx + r * Math.Cos(a0), y0d = cy + r * Math.Sin(a0);
        double x1d = cx + r * Math.Cos(a1), y1d = cy + r * Math.Sin(a1);
        // Set to 1 for wedges wider than 180 degrees, so the arc takes the long way round between
        // the two rim points.
        int large = (a1Deg - a0Deg) > 180 ? 1 : 0;
        return string.Format(inv, "M {0},{1} L {2},{3} A {4},{4} 0 {5} 1 {6},{7} Z",
            cx, cy, x0d, y0d, r, large, x1d, y1d);
    }

    /// <summary>
    /// Loads only while Rows is empty, so returning to the tab keeps the earlier data until a
    /// refresh. An earlier failed load left Rows empty, so it is retried here.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (Rows == null || Rows.Count == 0) await LoadAsync();
    }

    /// <summary>
    /// Returning true lets the region reuse this instance for every navigation to the view.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Stock par fournisseur",
        Icon1Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/StockFournisseurSidebar2.png",
        ToolTip = "Ouvre la valorisation du stock ventilée par fournisseur avec camemberts"
    };

    /// <summary>
    /// The navigation is sent through the dispatcher so RequestNavigate runs on the UI thread.
    /// </summary>
    private static async Task AppCommandAction() =>
        await Application.Current.Dispatcher.InvokeAsync(() =>
            Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "StockFournisseurView"));
}
