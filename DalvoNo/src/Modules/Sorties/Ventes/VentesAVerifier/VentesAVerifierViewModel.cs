/*
 * Shows sales rows fetched from a repository for a date range as per-product and per-line lists,
 * with their counts and the lines' summed total. Date preset commands set Du and Au through
 * SetRangeAsync, which then calls LoadAsync; Refresh calls LoadAsync directly. IsLoading blocks
 * overlapping loads and disables Refresh. The static AppCommand opens the view by navigating the
 * tab region, and navigation triggers the first load.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DalvoNo.Modules.Sorties.Ventes.VentesAVerifier;

[SecureResource("VentesAVerifier")]
public class VentesAVerifierViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Because it is static, one command with its caption, icons and tooltip is shared by every
    /// instance; executing it only requests navigation.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Ventes à vérifier",
        Icon1Path = "pack://application:,,,/Ressources/Icons/SortiesSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/SortiesSidebar2.png",
        ToolTip = "Ventes saisies sans code-barre (par nom ou prix) — à contrôler pour le stock"
    };

    private readonly VentesAVerifierRepository _repo;

    private DateTime? _du, _au;
    /// <summary>
    /// Only the setters raise PeriodeLabel; the constructor writes the backing fields directly.
    /// </summary>
    public DateTime? Du { get => _du; set { if (SetProperty(ref _du, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public DateTime? Au { get => _au; set { if (SetProperty(ref _au, value)) RaisePropertyChanged(nameof(PeriodeLabel)); } }
    public string PeriodeLabel => $"{Du:dd/MM/yyyy} – {Au:dd/MM/yyyy}";

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    public DelegateCommand RefreshCommand { get; }
    public DelegateCommand AujourdHuiCommand { get; }
    public DelegateCommand HierCommand { get; }
    public DelegateCommand IlYA2JoursCommand { get; }
    public DelegateCommand MoisEnCoursCommand { get; }
    public DelegateCommand MoisPasseCommand { get; }

    private List<VenteAVerifierProduitRow> _produits = new();
    public List<VenteAVerifierProduitRow> Produits { get => _produits; set => SetProperty(ref _produits, value); }

    private List<VenteAVerifierLigneRow> _lignes = new();
    public List<VenteAVerifierLigneRow> Lignes { get => _lignes; set => SetProperty(ref _lignes, value); }

    private int _nbProduits;
    public int NbProduits { get => _nbProduits; set => SetProperty(ref _nbProduits, value); }

    private int _nbLignes;
    public int NbLignes { get => _nbLignes; set => SetProperty(ref _nbLignes, value); }

    private string _montantTotalStr = "0,00";
    public string MontantTotalStr { get => _montantTotalStr; set => SetProperty(ref _montantTotalStr, value); }

    public VentesAVerifierViewModel(VentesAVerifierRepository repository)
    {
        _repo = repository;

        // The default range runs from the first of the current month to today; for example, on the
        // 17th it covers days 1 to 17.
        var today = DateTime.Today;
        _du = new DateTime(today.Year, today.Month, 1);
        _au = today;

        // ObservesProperty re-queries CanExecute whenever IsLoading changes, so Refresh is
        // disabled during a load.
        RefreshCommand = new DelegateCommand(
            async () => await LoadAsync(),
            () => !IsLoading).ObservesProperty(() => IsLoading);

        // Today, yesterday and two days ago are single-day ranges with the same start and end.
        AujourdHuiCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today, DateTime.Today));
        HierCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(-1)));
        IlYA2JoursCommand = new DelegateCommand(async () => await SetRangeAsync(DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-2)));
        MoisEnCoursCommand = new DelegateCommand(async () => await SetRangeAsync(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
        MoisPasseCommand = new DelegateCommand(async () =>
        {
            // The day before this month's 1st is the last day of the previous month, which also
            // crosses year ends: in January the range becomes the 1st to the 31st of the previous
            // December.
            var firstOfCurrent = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var last = firstOfCurrent.AddDays(-1);
            var first = new DateTime(last.Year, last.Month, 1);
            await SetRangeAsync(first, last);
        });
    }

    private async Task SetRangeAsync(DateTime du, DateTime au)
    {
        Du = du; Au = au;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A call made during a load returns at once instead of queuing; the finally block clears
        // the flag.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            List<VenteAVerifierProduitRow> produits;
            List<VenteAVerifierLigneRow> lignes;
            // Null bounds fall back to today. Any repository exception is swallowed into empty
            // lists, so the screen then shows zero counts and a 0 total.
            try
            {
                (produits, lignes) = await _repo.GetAsync(Du ?? DateTime.Today, Au ?? DateTime.Today);
            }
            catch
            {
                produits = new List<VenteAVerifierProduitRow>();
                lignes = new List<VenteAVerifierLigneRow>();
            }

            var total = lignes.Sum(l => l.Total);
            // Bound properties are assigned through the application dispatcher so that they change
            // on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Whole lists are replaced rather than edited, because a plain List raises no
                // change events; SetProperty on the new reference is what refreshes the bindings.
                Produits = produits;
                Lignes = lignes;

                NbProduits = produits.Count;
                NbLignes = lignes.Count;
                MontantTotalStr = $"{total:N2}";
            });
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The test is on emptiness, so a period that returned no lines is reloaded on every navigation
    /// back.
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Première ouverture seulement : charge le mois en cours.
        // Ensuite on préserve états et filtres (Du/Au) retenus par l'utilisateur.
        if (Lignes is null || Lignes.Count == 0)
            await LoadAsync();
    }

    private static async Task AppCommandAction()
    {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "VentesAVerifierView");
        });
    }

    /// <summary>
    /// Returning true lets Prism reuse this instance on later navigations, which is how Du, Au and
    /// the loaded lists persist.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;
    public void OnNavigatedFrom(NavigationContext navigationContext) { }
}
