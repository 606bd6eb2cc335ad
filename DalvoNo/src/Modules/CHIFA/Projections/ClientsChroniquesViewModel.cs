/*
 * Builds the chronic-patient projection for one month. The view model asks
 * ProjectionsChroniquesRepository for that month's data, with a 60-day threshold, then scales each
 * product's bar and publishes the result through Result and IsEmpty. A load starts on navigation
 * when no patients are shown, on RefreshCommand, and whenever MoisReference changes. IsLoading
 * disables the command and folds overlapping requests into one follow-up load.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Ressources.Controls;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.CHIFA.Exploration;
using System.Windows;
using System.Windows.Threading;

namespace DalvoNo.Modules.CHIFA.Projections;

public class ProjectionProduit
{
    public int     Rang { get; set; }
    public string? NumEnr { get; set; }
    public string? Nom { get; set; }
    public string? Dci { get; set; }

    public decimal QteMoisCourant { get; set; }
    public int     NbPatientsMoisCourant { get; set; }

    public decimal QteMoisProchain { get; set; }
    public int     NbPatientsMoisProchain { get; set; }

    public decimal QteTotale  => QteMoisCourant + QteMoisProchain;
    public int     NbPatientsTotal => NbPatientsMoisCourant + NbPatientsMoisProchain;

    /// <summary>
    /// Bar lengths for the chart are set by LoadAsync. BarCourant is scaled so the largest
    /// current-month quantity gets 150, and BarProchain is reset to 0.
    /// </summary>
    public double BarCourant  { get; set; }
    public double BarProchain { get; set; }
}

public class ProjectionPatient
{
    public int     Rang { get; set; }
    public string? NumAssure { get; set; }
    public string? RangAd { get; set; }
    public string? Nom { get; set; }

    public BadgeModel? RangBadge { get; set; }

    public int NbProduitsMoisCourant { get; set; }
    public int NbProduitsMoisProchain { get; set; }
    public int NbProduitsTotal => NbProduitsMoisCourant + NbProduitsMoisProchain;

    public DateTime? ProchaineEcheance { get; set; }
    public string? Produits { get; set; }
    public List<string> ProduitsListe { get; set; } = [];

    public string? Telephone { get; set; }
    public bool    TelephoneFamille { get; set; }

    /// <summary>
    /// Shows "—" when no number is on file. A number marked TelephoneFamille gets " (famille)"
    /// appended.
    /// </summary>
    public string TelephoneAffiche => string.IsNullOrWhiteSpace(Telephone)
        ? "—"
        : TelephoneFamille ? $"{Telephone} (famille)" : Telephone;

    public string AssureLabel => string.IsNullOrWhiteSpace(RangAd) ? NumAssure! : $"{NumAssure} / {RangAd}";
    public string ProchaineEcheanceStr => ProchaineEcheance?.ToString("dd/MM/yyyy") ?? "—";
}

public class ProjectionsResult
{
    public string MoisCourantLabel  { get; set; } = "—";
    public string MoisProchainLabel { get; set; } = "—";

    public List<ProjectionProduit>  Produits  { get; set; } = [];
    public List<ProjectionPatient> Patients { get; set; } = [];

    public int     NbProduits      { get; set; }
    public decimal TotalCourant    { get; set; }
    public decimal TotalProchain   { get; set; }
    public int     NbPatients      { get; set; }
}

[SecureResource("ClientsChroniques")]
public class ClientsChroniquesViewModel : BindableBase, INavigationAware
{
    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/ProjectionsSidebar1.png";

    private readonly ProjectionsChroniquesRepository _repo;

    public ClientsChroniquesViewModel(ProjectionsChroniquesRepository repository)
    {
        _repo = repository;
        // The field is set directly, so construction does not start the load that the
        // MoisReference setter would trigger.
        _moisReference = DateTime.Today;

        RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
                         .ObservesProperty(() => IsLoading);
    }

    public int SeuilJours => 60;

    private DateTime? _moisReference;
    /// <summary>
    /// Changing the month starts a load that is not awaited. Assigning the same value again does
    /// nothing, because SetProperty reports no change.
    /// </summary>
    public DateTime? MoisReference { get => _moisReference; set { if (SetProperty(ref _moisReference, value)) _ = LoadAsync(); } }

    private bool _isLoading;
    private bool _reloadPending;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

    private ProjectionsResult _result = new();
    public ProjectionsResult Result { get => _result; set => SetProperty(ref _result, value); }

    public DelegateCommand RefreshCommand { get; }

    private async Task LoadAsync()
    {
        // A load asked while one is in progress runs once that one ends.
        if (IsLoading) { _reloadPending = true; return; }
        IsLoading = true;

        try
        {
            // A null month falls back to today, and the time part is dropped before querying.
            var moisCourant = (MoisReference ?? DateTime.Today).Date;

            ProjectionsResult res;
            // Any repository exception is swallowed and replaced with an empty result, so the
            // screen shows as empty with no message.
            try { res = await _repo.GetClientsChroniquesDuMoisAsync(moisCourant, SeuilJours); }
            catch { res = new ProjectionsResult(); }

            // With a maximum quantity of 40, a product at 10 gets 10 / 40 * 150 = 37.5. With no
            // products, or a maximum of 0, every bar is 0.
            var maxQte = res.Produits.Count > 0 ? res.Produits.Max(p => (double)p.QteMoisCourant) : 0;
            foreach (var p in res.Produits)
            {
                p.BarCourant  = maxQte > 0 ? (double)p.QteMoisCourant  / maxQte * 150 : 0;
                p.BarProchain = 0;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                Result = res;
                IsEmpty = res.NbPatients == 0;
            });
        }
        finally
        {
            IsLoading = false;
            // The queued reload runs only after IsLoading is cleared; otherwise it would be queued
            // again. It is awaited, so this call completes after the follow-up does.
            if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
        }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Loads only when no patients are displayed, so a tab that already shows data keeps it
        // until a refresh.
        if (Result is null || Result.NbPatients == 0)
            await LoadAsync();
    }
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ClientsChroniquesView"));
    }

    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption   = "Clients chroniques du mois",
        Icon1Path = SidebarIcon,
        Icon2Path = "pack://application:,,,/Ressources/Icons/ProjectionsSidebar2.png",
        ToolTip   = "Patients sous traitement long (≥ 60 j) attendus ce mois-ci, avec leurs produits",
    };
}
