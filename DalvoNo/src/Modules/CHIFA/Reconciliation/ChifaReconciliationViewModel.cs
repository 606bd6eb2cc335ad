/*
 * Drives the CNAS reconciliation screen. For a date range and a signed-only filter, it asks
 * ChifaReconciliationRepository for bordereaux and unpaid invoices, then publishes them through
 * Result and IsEmpty. Du and Au only update PeriodeLabel; the preset range commands set both and
 * then load, and SigneesUniquement reloads on change. LoadAsync folds overlapping requests into
 * one follow-up and reports repository errors in a message box. ViewMode switches between the two
 * lists without reloading.
 */
using System.Windows;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Ressources.Controls;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.CHIFA.Exploration;

namespace DalvoNo.Modules.CHIFA.Reconciliation;

/// <summary>
/// One bordereau with its invoice sums and the amount transferred. The derived properties compare
/// what was paid with what was expected.
/// </summary>
public class BordereauReconEntry
{
    public string? NumBord     { get; set; }
    public string? CodeCentre  { get; set; }
    public char?   Etat        { get; set; }
    public int     NbFactures  { get; set; }
    public decimal SommeFact   { get; set; }
    public decimal SommeOff    { get; set; }
    public decimal SommeAs     { get; set; }
    public decimal SommeMaj    { get; set; }
    public decimal MontVir     { get; set; }

    /// <summary>
    /// Attendu is SommeOff + SommeMaj, and Ecart is the transfer minus that. With SommeOff 1000,
    /// SommeMaj 50 and MontVir 1020, Attendu is 1050 and Ecart is -30. EnAttente holds while
    /// MontVir is zero or negative.
    /// </summary>
    public decimal Attendu => SommeOff + SommeMaj;
    public decimal Ecart   => MontVir - Attendu;
    public bool   EnAttente => MontVir <= 0;

    public BadgeModel? StatutBadge { get; set; }

    public string EtatLabel => ChifaCodes.EtatBordereau(Etat);
}

public class FactureNonPayeeEntry
{
    public string?  NumFact        { get; set; }
    public DateTime? DateFact      { get; set; }
    public string?  NumAssure      { get; set; }
    public string?  RangAd         { get; set; }
    public string?  BeneficiaireNom{ get; set; }
    public decimal  MontFact       { get; set; }
    public decimal  MontOff        { get; set; }
    public decimal  MontAs         { get; set; }
    public string?  NumBord        { get; set; }
    public char?    BordereauEtat  { get; set; }

    public BadgeModel? RaisonBadge { get; set; }

    public string DateStr       => DateFact?.ToString("dd/MM/yyyy")     ?? "—";
    /// <summary>
    /// NumAssure alone when RangAd is blank, otherwise "NumAssure / RangAd".
    /// </summary>
    public string AssureLabel   => string.IsNullOrWhiteSpace(RangAd) ? NumAssure! : $"{NumAssure} / {RangAd}";
    public string BordereauLabel=> string.IsNullOrWhiteSpace(NumBord) ? "—" : NumBord!;
}

public class ReconciliationResult
{
    public List<BordereauReconEntry> Bordereaux          { get; set; } = [];
    public List<FactureNonPayeeEntry> FacturesNonPayees  { get; set; } = [];
    public int     NbFacturesNonPayees { get; set; }
    public decimal MontantNonPaye     { get; set; }
    public int     NbBordereauxEcart  { get; set; }
    public decimal EcartTotal         { get; set; }
    public decimal TotalVire          { get; set; }
    public decimal TotalAttendu       { get; set; }
}

[SecureResource("RapprochementCnas")]
public class ChifaReconciliationViewModel : BindableBase, INavigationAware
{
    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/ReconciliationSidebar1.png";
    private readonly ChifaReconciliationRepository _repo;

    public ChifaReconciliationViewModel(ChifaReconciliationRepository repository)
    {
        _repo = repository;
        var today = DateTime.Today;
        // The initial range runs from the first day of the current year to today. It is set
        // through the fields, so no property change is raised.
        _du = new DateTime(today.Year, 1, 1);
        _au = today;

        RefreshCommand       = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
                               .ObservesProperty(() => IsLoading);
        // Each preset recomputes its dates from DateTime.Today when executed, not at construction.
        CeMoisCommand        = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        CetteAnneeCommand    = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today));
        AnneePrecedenteCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year - 1, 1, 1), new DateTime(DateTime.Today.Year - 1, 12, 31)));
        // Twelve months including the current one, starting on the first day of the month eleven
        // months back. A day in March gives a start on the first of April of the previous year,
        // ending today.
        DouzeMoisCommand     = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.AddMonths(-11).Year, DateTime.Today.AddMonths(-11).Month, 1), DateTime.Today));
        ShowFacturesCommand  = new DelegateCommand(() => ViewMode = "factures");
        ShowBordereauxCommand = new DelegateCommand(() => ViewMode = "bordereaux");
    }

    private DateTime? _du;
    /// <summary>
    /// Changing a bound only refreshes PeriodeLabel. Data is reloaded by SetRangeAsync or
    /// RefreshCommand, not here.
    /// </summary>
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }

    private DateTime? _au;
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }

    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    private bool _signeesUniquement = true;
    /// <summary>
    /// Defaults to true, and each change starts a reload that is not awaited.
    /// </summary>
    public bool SigneesUniquement { get => _signeesUniquement; set { if (SetProperty(ref _signeesUniquement, value)) _ = LoadAsync(); } }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

    private ReconciliationResult _result = new();
    public ReconciliationResult Result { get => _result; set => SetProperty(ref _result, value); }

    private string _viewMode = "factures";
    /// <summary>
    /// Both flags are raised together because they derive from the same string. A value other than
    /// the two names makes both false.
    /// </summary>
    public string ViewMode { get => _viewMode; set { if (SetProperty(ref _viewMode, value)) { RaisePropertyChanged(nameof(IsFacturesView)); RaisePropertyChanged(nameof(IsBordereauxView)); } } }
    public bool IsFacturesView   => _viewMode == "factures";
    public bool IsBordereauxView => _viewMode == "bordereaux";

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand CeMoisCommand { get; }
    public DelegateCommand CetteAnneeCommand { get; }
    public DelegateCommand AnneePrecedenteCommand { get; }
    public DelegateCommand DouzeMoisCommand { get; }
    public DelegateCommand ShowFacturesCommand { get; }
    public DelegateCommand ShowBordereauxCommand { get; }

    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du; Au = au;
        await LoadAsync();
    }

    private bool _reloadPending;

    private async Task LoadAsync()
    {
        // Guards against overlapping loads; a second call while one runs is queued once and run after it.
        if (IsLoading) { _reloadPending = true; return; }
        IsLoading = true;

        try
        {
            var du = (Du ?? DateTime.Today).Date;
            // The end date is moved to midnight of the following day before being passed with the
            // start date. For example, an Au on the 31st becomes the 1st at 00:00.
            var au = (Au ?? DateTime.Today).Date.AddDays(1);

            ReconciliationResult res;
            // Any repository failure is reported to the user and yields an empty result.
            try { res = await _repo.GetReconciliationAsync(du, au, SigneesUniquement); }
            catch (Exception ex)
            {
                res = new ReconciliationResult();
                Application.Current.Dispatcher.Invoke(() =>
                    MessageBox.Show(ex.Message, "Rapprochement CNAS", MessageBoxButton.OK, MessageBoxImage.Error));
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                Result = res;
                // Empty only when neither list has rows; the summary totals are not considered.
                IsEmpty = res.Bordereaux.Count == 0 && res.FacturesNonPayees.Count == 0;
            });
        }
        finally
        {
            IsLoading = false;
            if (_reloadPending)
            {
                _reloadPending = false;
                // The queued reload starts after IsLoading is cleared; otherwise it would be
                // queued again. It is not awaited, so this call finishes before the follow-up
                // does.
                _ = LoadAsync();
            }
        }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loads on navigation only when both lists are empty, so a tab already showing rows keeps
        // them.
        if (Result is null || (Result.Bordereaux.Count == 0 && Result.FacturesNonPayees.Count == 0))
            await LoadAsync();
    }
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ChifaReconciliationView"));
    }

    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption   = "Rapprochement CNAS",
        Icon1Path = SidebarIcon,
        Icon2Path = "pack://application:,,,/Ressources/Icons/ReconciliationSidebar2.png",
        ToolTip   = "Rapproche les factures signées et les virements CNAS reçus sur les bordereaux",
    };
}
