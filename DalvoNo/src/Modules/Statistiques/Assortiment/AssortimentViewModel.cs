/*
 * View model for the Assortiment tab. It loads the ABC analysis, the rotation × margin matrix and
 * the top 20 products for the Du–Au period, running the three queries in parallel. It pushes the
 * results to bound properties and publishes a text synthesis. The period commands set Du and Au,
 * then reload. LoadAsync ignores overlapping calls but remembers them and runs one extra pass
 * afterwards. The export writes every ABC row, not only the 50 shown. The static AppCommand opens
 * the tab through the region manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Analyse;
using DalvoNo.Modules.Statistiques.Export;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Synthese;

namespace DalvoNo.Modules.Statistiques.Assortiment;

/// <summary>
/// Analyse ABC/Pareto et matrice rotation × marge des produits, adossée à l'onglet
/// métier dédié « Assortiment ».
/// </summary>
[SecureResource("StatistiquesAssortiment")]
public class AssortimentViewModel : BindableBase, INavigationAware
{
    private readonly AssortimentRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;
    private DateTime? _du;
    private DateTime? _au;
    private bool _isLoading;

    /// <summary>Synthèse chiffrée et recommandations (« Assortiment (ABC) »).</summary>
    public SyntheseViewModel Synthese { get; } = new("Assortiment (ABC)");

    public AssortimentViewModel(AssortimentRepository repository, IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;
        // The default period runs from the first of January of the current year to today.
        var today = DateTime.Today;
        _du = new DateTime(today.Year, 1, 1);
        _au = today;
        // ObservesProperty re-evaluates CanExecute whenever IsLoading changes, so Refresh is
        // greyed out while a load runs.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading).ObservesProperty(() => IsLoading);
        // Today is read when the command executes, not when the view model is built, so a
        // long-open tab still gets the current year.
        CetteAnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
        AnneePrecedenteCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year - 1, 1, 1), new DateTime(DateTime.Today.Year - 1, 12, 31)));
        // Starts on the first of the month eleven months back, so the current month plus the
        // eleven before it are covered whole.
        DouzeMoisCommand = new DelegateCommand(async () => { var d = DateTime.Today; await SetRangeAsync(new DateTime(d.Year, d.Month, 1).AddMonths(-11), DateTime.Today); });
        ExporterAbcCommand = new DelegateCommand(ExporterAbc);
    }
    public DelegateCommand ExporterAbcCommand { get; }
    private void ExporterAbc()
    {
        // A null path means the user cancelled the file dialog.
        var path = ReportExporter.ChoisirFichier($"abc-assortiment-{Du:yyyyMMdd}-{Au:yyyyMMdd}.csv"); if (path is null) return;
        // Exports _abcComplet, the full list, rather than the 50-row Abc. Numbers use the current
        // culture. Before the first load, the list is empty.
        ReportExporter.ExportCsv(path, new[] { "Produit", "Classe", "CA", "Marge", "Part %", "Cumul %" }, _abcComplet, a => new[] { a.Produit, a.Classe, a.CA.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture), a.Marge.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture), a.Part.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture), a.CumulPct.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) }, $"Analyse ABC du {Du:dd/MM/yyyy} au {Au:dd/MM/yyyy}");
    }

    /// <summary>
    /// Changing either bound changes PeriodeLabel, but does not reload; callers go through
    /// SetRangeAsync or RefreshCommand.
    /// </summary>
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
    /// <summary>
    /// Set when a load is requested during another one, so the latest period is still loaded once
    /// the running pass ends.
    /// </summary>
    private bool _rechargeDemandee;
    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }
    public DelegateCommand AnneePrecedenteCommand { get; }
    public DelegateCommand DouzeMoisCommand { get; }
    private AbcKpis _kpis = new();
    public AbcKpis Kpis { get => _kpis; set => SetProperty(ref _kpis, value); }
    private List<ProduitAbc> _abc = new();
    private List<ProduitAbc> _abcComplet = new();
    public List<ProduitAbc> Abc { get => _abc; set => SetProperty(ref _abc, value); }
    private List<QuadrantStat> _matrice = new();
    public List<QuadrantStat> Matrice { get => _matrice; set => SetProperty(ref _matrice, value); }
    private List<ProduitPerf> _top = new();
    public List<ProduitPerf> Top { get => _top; set => SetProperty(ref _top, value); }

    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du; Au = au;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (IsLoading) { _rechargeDemandee = true; return; }
        IsLoading = true;
        try
        {
            // The analytics refresh runs before any query, so the queries read up-to-date data.
            await _refresher.RefreshNowAsync();
            // Du is passed through ClampDuBi before the date keys are built. Writing it back also
            // updates PeriodeLabel.
            Du = FormuleOfficine.ClampDuBi(Du);
            int du = AssortimentRepository.DateKey((Du ?? DateTime.Today).Date);
            int au = AssortimentRepository.DateKey((Au ?? DateTime.Today).Date);

            // Each query is wrapped in SafeAsync, so one failure yields empty data instead of
            // stopping the others, and WhenAll never throws.
            var abcT = SafeAsync(() => _repo.GetAbcAsync(du, au), (new AbcKpis(), new List<ProduitAbc>()));
            var matT = SafeAsync(() => _repo.GetMatriceRotationMargeAsync(du, au), new List<QuadrantStat>());
            var topT = SafeAsync(() => _repo.GetTopProduitsAsync(du, au, 20), new List<ProduitPerf>());
            await Task.WhenAll(abcT, matT, topT);

            var (kpis, lignes) = abcT.Result;
            var mat = matT.Result;
            var top = topT.Result;
            // The grid shows only the first 50 ABC rows. The synthesis and the export use the full
            // list.
            var abc = lignes.Take(50).ToList();

            // The bound properties are assigned on the UI dispatcher.
            Application.Current.Dispatcher.Invoke(() => { Kpis = kpis; _abcComplet = lignes; Abc = abc; Matrice = mat; Top = top; });

            bool voirMarges;
            // Any failure while resolving or checking the security service counts as having no
            // margin rights, which hides every margin figure.
            try { voirMarges = ContainerLocator.Container.Resolve<ISecurityService>().CanExecute("Marges", "Read"); }
            catch { voirMarges = false; }
            Synthese.Publier(() => AssortimentSynthese.Construire(kpis, lignes, mat, top, voirMarges), PeriodeLabel);
        }
        finally { IsLoading = false; }
        // Runs after the finally block, once IsLoading is false, so the queued reload is not
        // ignored again.
        if (_rechargeDemandee) { _rechargeDemandee = false; await LoadAsync(); }
    }

    /// <summary>
    /// Any exception from f, including one from the task itself, returns fallback.
    /// </summary>
    private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
    {
        try { return await f(); }
        catch { return fallback; }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loads only when no references are known yet. A later visit keeps the data already shown
        // unless the last load found nothing.
        if (Kpis is null || (Kpis.NbTotal == 0)) await LoadAsync();
    }

    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
    }

    // --- Command ---
    private static async Task AppCommandAction()
    {
        // Navigation goes through the dispatcher because the region manager must be used on the UI
        // thread.
        await Application.Current.Dispatcher.InvokeAsync(() => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(AssortimentView)));
    }

    /// <summary>
    /// Sidebar entry: caption, icons and tooltip, with an action that opens the Assortiment tab in
    /// TabRegion.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Assortiment (ABC)",
        Icon1Path = "pack://application:,,,/Ressources/Icons/AssortimentSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/AssortimentSidebar2.png",
        ToolTip = "Ouvre l'analyse ABC/Pareto et la matrice rotation × marge des produits"
    };
}
