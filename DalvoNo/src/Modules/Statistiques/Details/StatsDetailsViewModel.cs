/*
 * View model for the detailed revenue screen, holding a date range and the result lists bound to
 * the view. The preset commands set the range and then call LoadAsync. LoadAsync refreshes
 * analytics, clamps the start date, and fetches the revenue detail and the stock. It then assigns
 * the results on the UI dispatcher and publishes a synthesis whose margins depend on a permission
 * check. A call that arrives while a load is running is not run at once but is folded into a
 * single reload afterwards.
 */
using System.Windows;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Statistiques.Shared;
using DalvoNo.Modules.Statistiques.Synthese;
using DalvoNo.Core.Base;

namespace DalvoNo.Modules.Statistiques.Details;

[SecureResource("StatsDetails")]
public class StatsDetailsViewModel : BindableBase, INavigationAware
{
    private readonly StatsDetailsRepository _repo;
    private readonly IAnalyticsOnDemandRefresher _refresher;
    private DateTime? _du;
    private DateTime? _au;
    /// <summary>
    /// Set when LoadAsync is called during a load. Any number of such calls leads to only one extra
    /// load.
    /// </summary>
    private bool _reloadPending;

    // Synthese : publiee par LoadAsync.
    public SyntheseViewModel Synthese { get; } = new("CA détaillé");
    private bool _isLoading;
    private List<CaDetailGroupe> _groupes = new();
    /// <summary>
    /// Placeholder shown until the first load replaces it.
    /// </summary>
    private string _majorationCnasStr = "0,00";
    private InstancesEnAttenteCa _instancesEnAttente = new();
    private UgVendues _ugVendues = new();
    private List<CaDetailLigne> _fournisseurs = new();
    private List<CaDetailGroupe> _stockGroupes = new();

    public StatsDetailsViewModel(StatsDetailsRepository repository, IAnalyticsOnDemandRefresher refresher)
    {
        _repo = repository;
        _refresher = refresher;
        // The first load therefore covers today only.
        _du = _au = DateTime.Today;
        
        // ObservesProperty re-checks CanExecute whenever IsLoading changes, so refresh is disabled
        // while a load runs.
        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
            .ObservesProperty(() => IsLoading);
            
        AujourdHuiCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today, DateTime.Today));
        HierCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)));
        IlYA2JoursCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-2)));
        // On the 15th of a month this covers the 1st through the 15th.
        CeMoisCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        CetteAnneeCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
    }

    public DateTime? Du
    {
        get => _du;
        // PeriodeLabel is derived from both dates, so the view is told to re-read it when either
        // one changes.
        set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
    }

    public DateTime? Au
    {
        get => _au;
        set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); }
    }

    /// <summary>
    /// A null date prints as an empty string on its side of the dash.
    /// </summary>
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand AujourdHuiCommand { get; }
    public DelegateCommand HierCommand { get; }
    public DelegateCommand IlYA2JoursCommand { get; }
    public DelegateCommand CeMoisCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }

    public List<CaDetailGroupe> Groupes { get => _groupes; set => SetProperty(ref _groupes, value); }

    public string MajorationCnasStr { get => _majorationCnasStr; set => SetProperty(ref _majorationCnasStr, value); }

    public InstancesEnAttenteCa InstancesEnAttente { get => _instancesEnAttente; set => SetProperty(ref _instancesEnAttente, value); }
    public UgVendues UgVendues { get => _ugVendues; set => SetProperty(ref _ugVendues, value); }

    public List<CaDetailLigne> Fournisseurs { get => _fournisseurs; set => SetProperty(ref _fournisseurs, value); }

    public List<CaDetailGroupe> StockGroupes { get => _stockGroupes; set => SetProperty(ref _stockGroupes, value); }

    /// <summary>
    /// The Du and Au setters do not load on their own, so the reload is triggered here after both
    /// are set.
    /// </summary>
    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du;
        Au = au;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Re-entry guard. The caller returns at once, and the finally block of the running load
        // performs the reload.
        if (IsLoading) { _reloadPending = true; return; }
        IsLoading = true;

        try
        {
            // Force un refresh immediat des donnees analytiques avant chaque chargement.
            try
            {
                await _refresher.RefreshNowAsync();
            }
            catch
            {
                // A failed analytics refresh leaves the existing data in place and the load continues.
            }

            // Cap BI : la date de debut glissante ne remonte pas au-dela de la plage fixe.
            Du = FormuleOfficine.ClampDuBi(Du);

              CaDetailResult data;
              try
              {
                  // A null date falls back to today. If the query throws, a default-constructed
                  // result is used so the screen still updates.
                  data = await _repo.GetCaDetailAsync(Du ?? DateTime.Today, Au ?? DateTime.Today);
              }
              catch
              {
                  data = new CaDetailResult();
              }

              List<CaDetailGroupe> stock;
              try
              {
                  // Stock is fetched without the date range.
                  stock = await _repo.GetStockDetailAsync();
              }
              catch
              {
                  stock = new List<CaDetailGroupe>();
              }


              // Invoke blocks until the UI thread has assigned all bound lists, so they change
              // together.
              Application.Current.Dispatcher.Invoke(() =>
              {
                  Groupes = data.Groupes;
                  MajorationCnasStr = data.MajorationCnasStr;
                  Fournisseurs = data.Fournisseurs;
                  InstancesEnAttente = data.InstancesEnAttente;
                  UgVendues = data.UgVendues;
                  StockGroupes = stock;
              });

              // Synthese : les marges ne sont incluses qu'avec le droit de lecture "Marges".
              bool voirMarges;
              try
              {
                  // A failure to resolve or query the security service hides margins instead of
                  // aborting the load.
                  voirMarges = ContainerLocator.Container.Resolve<DalvoNo.Core.Security.Services.ISecurityService>().CanExecute("Marges", "Read");
              }
              catch
              {
                  voirMarges = false;
              }

              // The values are copied into locals so the deferred builder uses this load's values
              // even if Du or Au change later.
              var duSynthese = (Du ?? DateTime.Today).Date;
              var auSynthese = (Au ?? DateTime.Today).Date;
              var groupesSynthese = data.Groupes;
              decimal majorationSynthese = data.MajorationCnas;

              Synthese.Publier(
                  () => StatsDetailsSynthese.Construire(groupesSynthese, majorationSynthese, stock, duSynthese, auSynthese, voirMarges),
                  PeriodeLabel);
        }
        finally
        {
            // Reset in finally so a throw from the date clamp cannot leave every command blocked
            // and the screen stuck loading.
            IsLoading = false;
            // This runs after IsLoading is cleared, so the awaited reload passes the guard. A
            // reload can itself schedule another one.
            if (_reloadPending)
            {
                _reloadPending = false;
                await LoadAsync();
            }
        }
    }


    /// <summary>
    /// async void is required by INavigationAware; LoadAsync catches its query and refresher
    /// failures.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loads only when no groups are held, for example on the first visit. Otherwise the data
        // already shown is kept.
        if (Groupes is null || Groupes.Count == 0)
        {
            await LoadAsync();
        }
    }
    /// <summary>
    /// The same instance serves every navigation to this view.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    /// <summary>
    /// Static and shared by every instance. It opens the view in the main tab region.
    /// </summary>
    public static DalvoNo.Core.Base.AppCommand AppCommand { get; set; } = new DalvoNo.Core.Base.AppCommand(async () => await AppCommandAction())
    {
        Caption = "CA détaillé",
        Icon1Path = "pack://application:,,,/Ressources/Icons/StatsDetailsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/StatsDetailsSidebar2.png",
        ToolTip = "Ouvre le CA/achat/bénéfice détaillé par catégorie, Facturé vs BL"
    };

    private static async Task AppCommandAction()
    {
        // Navigation is marshalled onto the UI thread through the RegionManager exposed by
        // PrincipalViewModel.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "StatsDetailsView");
        });
    }
}
