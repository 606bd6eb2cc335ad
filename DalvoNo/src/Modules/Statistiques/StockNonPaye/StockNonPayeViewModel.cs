/*
 * Loads per-supplier unpaid-stock rows from the repository and derives totals, two pie charts and
 * up to 30 scaled bars. It assigns them to the bound properties in one step and publishes a
 * written summary built from the same rows. Loading runs on navigation while no rows are held, and
 * again through RefreshCommand. IsLoading both blocks re-entry and disables the command. A static
 * AppCommand opens the tab by navigating the TabRegion to this view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Modules.Statistiques.StockFournisseur;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.StockNonPaye;

[SecureResource("StockNonPaye")]
public class StockNonPayeViewModel : BindableBase, INavigationAware
{
    private readonly StockNonPayeRepository _repo;
    private bool _isLoading;

    // Longueur maximale d'une barre (px) — partie payée + partie non payée.
    private const double LargeurMaxBarre = 640;

    public StockNonPayeViewModel(StockNonPayeRepository repository)
    {
        _repo = repository;
        // ObservesProperty re-queries CanExecute whenever IsLoading changes, so the command is
        // disabled for the whole of a load.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);
    }

    public SyntheseViewModel Synthese { get; } = new("Stock non payé");

    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public DelegateCommand RefreshCommand { get; }

    private List<StockNonPayeRow> _rows = new();
    public List<StockNonPayeRow> Rows { get => _rows; set => SetProperty(ref _rows, value); }

    private StockNonPayeKpis _kpis = new();
    public StockNonPayeKpis Kpis { get => _kpis; set => SetProperty(ref _kpis, value); }

    private PieChartData _pieNonPaye = new();
    public PieChartData PieNonPaye { get => _pieNonPaye; set => SetProperty(ref _pieNonPaye, value); }

    private PieChartData _pieDettes = new();
    public PieChartData PieDettes { get => _pieDettes; set => SetProperty(ref _pieDettes, value); }

    private List<StockNonPayeBarre> _barres = new();
    public List<StockNonPayeBarre> Barres { get => _barres; set => SetProperty(ref _barres, value); }

    /// <summary>
    /// Frozen brushes are immutable, so every bar can share them and any thread can read them.
    /// </summary>
    private static readonly Brush PinceauPaye = Frozen(Color.FromRgb(52, 211, 153));
    private static readonly Brush PinceauNonPaye = Frozen(Color.FromRgb(239, 68, 68));

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private async Task LoadAsync()
    {
        // This guards against re-entry too, since OnNavigatedTo calls the method without going
        // through the command.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            List<StockNonPayeRow> rows;
            // Any repository failure is replaced by an empty list, so the screen shows zero totals
            // and the summary reports nothing to analyse.
            try { rows = await _repo.GetStockNonPayeParFournisseurAsync(); }
            catch { rows = new List<StockNonPayeRow>(); }

            var kpis = new StockNonPayeKpis
            {
                TotalStockAchat = rows.Sum(r => r.ValeurStockAchat),
                TotalDettes = rows.Sum(r => r.Dette),
                TotalNonPaye = rows.Sum(r => r.StockNonPaye),
                TotalDetteHorsStock = rows.Sum(r => r.DetteHorsStock),
                NbFournisseursNonPaye = rows.Count(r => r.StockNonPaye > 0)
            };
            // Decimal percentage, 0 when there is no stock; for example, 300 unpaid over 1200
            // stock gives 300 / 1200 × 100 = 25.
            kpis.PctGlobal = kpis.TotalStockAchat > 0 ? kpis.TotalNonPaye / kpis.TotalStockAchat * 100m : 0;

            var pieNonPaye = PieBuilder.Build("STOCK NON PAYÉ PAR FOURNISSEUR",
                rows.Select(r => (r.Fournisseur, r.StockNonPaye)));

            var pieDettes = PieBuilder.Build("DETTES FOURNISSEURS",
                rows.Select(r => (r.Fournisseur, r.Dette)));

            var barres = BuildBarres(rows);

            // All bound properties are set in one dispatcher call, so the view updates from a
            // consistent set of results.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Rows = rows;
                Kpis = kpis;
                PieNonPaye = pieNonPaye;
                PieDettes = pieDettes;
                Barres = barres;
            });
            Synthese.Publier(() => StockNonPayeSynthese.Construire(rows),
                $"Instantané du {DateTime.Now:dd/MM/yyyy HH:mm}");
        }
        finally
        {
            // Runs even when building the results throws, so the refresh command is enabled again.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Keeps the 30 suppliers with the largest stock value and scales both bar segments against the
    /// largest of them, so widths are relative to that supplier. For example, a maximum of 2000 and
    /// StockPaye of 500 give 500 / 2000 × 640 = 160 px.
    /// </summary>
    private static List<StockNonPayeBarre> BuildBarres(List<StockNonPayeRow> rows)
    {
        var top = rows.Where(r => r.ValeurStockAchat > 0)
                      .OrderByDescending(r => r.ValeurStockAchat)
                      .Take(30)
                      .ToList();
        // Needed because Max throws on an empty sequence.
        if (top.Count == 0) return new List<StockNonPayeBarre>();

        var max = top.Max(r => r.ValeurStockAchat);

        return top.Select(r => new StockNonPayeBarre
        {
            Fournisseur = r.Fournisseur,
            LargeurPaye = max > 0 ? (double)(r.StockPaye / max) * LargeurMaxBarre : 0,
            LargeurNonPaye = max > 0 ? (double)(r.StockNonPaye / max) * LargeurMaxBarre : 0,
            PinceauPaye = PinceauPaye,
            PinceauNonPaye = PinceauNonPaye,
            ValeurStock = r.ValeurStockAchat,
            NonPaye = r.StockNonPaye,
            PctStr = r.PctNonPayeStr
        }).ToList();
    }

    /// <summary>
    /// async void because the interface method returns void. Data loads only while no rows are
    /// held, on the first visit or after an empty result; later visits keep what is shown until a
    /// refresh.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (Rows is null || Rows.Count == 0)
            await LoadAsync();
    }

    /// <summary>
    /// Returning true lets Prism reuse this instance, which is why loaded rows survive navigation.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    public static DalvoNo.Core.Base.AppCommand AppCommand { get; set; } = new DalvoNo.Core.Base.AppCommand(async () => await AppCommandAction())
    {
        Caption = "Stock non payé",
        Icon1Path = "pack://application:,,,/Ressources/Icons/StockNonPayeSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/StockNonPayeSidebar2.png",
        ToolTip = "Ouvre le montant du stock non encore payé, ventilé par fournisseur"
    };

    private static async Task AppCommandAction()
    {
        // Navigation runs on the UI dispatcher and targets the view by its type name.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(StockNonPayeView));
        });
    }
}
