/*
 * Loads chronic-treatment projections for a reference month from the repository, turns each
 * product's current-month and next-month quantities into bar widths, and publishes the result to a
 * view that switches between a product layout and a patient layout. Changing the month or running
 * the refresh command starts a load. Loads never overlap: a request that arrives during a load is
 * replayed once afterwards. A static application command opens the view in the tab region.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DalvoNo.Modules.CHIFA.Projections;

[SecureResource("ProjectionsChroniques")]
public class ProjectionsChroniquesViewModel : BindableBase, INavigationAware
{
    private readonly ProjectionsChroniquesRepository _repo;

    public ProjectionsChroniquesViewModel(ProjectionsChroniquesRepository repository)
    {
        _repo = repository;

        // Assigning the backing field skips the MoisReference setter, so building the view model
        // starts no load; the first load comes from navigation or the refresh command.
        _moisReference = DateTime.Today;

        // ObservesProperty re-checks CanExecute whenever IsLoading changes, so refresh stays
        // disabled while a load runs.
        RefreshCommand = new DelegateCommand(
            async () => await LoadAsync(),
            () => !IsLoading).ObservesProperty(() => IsLoading);

        ShowProduitsCommand = new DelegateCommand(() => ViewMode = "produits");
        ShowPatientsCommand = new DelegateCommand(() => ViewMode = "patients");
    }

    /// <summary>Seuil affiché dans le sous-titre.</summary>
    public int SeuilJours => 84;

    /// <summary>Vue active : "produits" ou "patients".</summary>
    private string _viewMode = "produits";
    public string ViewMode
    {
        get => _viewMode;
        set
        {
            // The derived flags are re-raised only on an actual change; any value other than
            // "produits" or "patients" makes both flags false.
            if (SetProperty(ref _viewMode, value))
            {
                RaisePropertyChanged(nameof(IsProduitsView));
                RaisePropertyChanged(nameof(IsPatientsView));
            }
        }
    }

    public bool IsProduitsView => _viewMode == "produits";
    public bool IsPatientsView => _viewMode == "patients";

    public DelegateCommand ShowProduitsCommand { get; }
    public DelegateCommand ShowPatientsCommand { get; }

    // --- État ---
    private DateTime? _moisReference;
    public DateTime? MoisReference
    {
        get => _moisReference;
        // The load task is discarded, so the setter returns at once, and repository errors are
        // caught inside LoadAsync.
        set { if (SetProperty(ref _moisReference, value)) _ = LoadAsync(); }
    }

    private bool _isLoading;
    private bool _reloadPending;
    public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

    private bool _isEmpty;
    public bool IsEmpty { get => _isEmpty; set => SetProperty(ref _isEmpty, value); }

    private ProjectionsResult _result = new();
    public ProjectionsResult Result { get => _result; set => SetProperty(ref _result, value); }

    // --- Commandes ---
    public DelegateCommand RefreshCommand { get; }

    // --- Implémentation ---
    private async Task LoadAsync()
    {
        // Re-entry guard. Setting MoisReference while a load is running marks a reload that runs
        // once the current load ends.
        if (IsLoading) { _reloadPending = true; return; }
        IsLoading = true;

        try
        {
            // A null month falls back to today, and .Date strips the time, so the repository
            // always receives midnight.
            var mois = (MoisReference ?? DateTime.Today).Date;
            ProjectionsResult res;

            try
            {
                res = await _repo.GetProjectionsAsync(mois);
            }
            catch
            {
                // A repository failure becomes an empty result, so the view shows its empty state
                // instead of an error.
                res = new ProjectionsResult();
            }

            // Calcul des barres proportionnelles (par rapport au max).
            var max = res.Produits.Count > 0
                ? res.Produits.Max(p => (double)p.QteTotale)
                : 0d;

            // Bars scale against the largest total quantity: with max 300, current 100 and next
            // 200, the widths are 50 px and 100 px. A max of 0 gives zero-width bars and avoids
            // dividing by zero.
            foreach (var prod in res.Produits)
            {
                // Largeur max 150 px pour chaque barre.
                prod.BarCourant = max > 0 ? (double)prod.QteMoisCourant / max * 150 : 0;
                prod.BarProchain = max > 0 ? (double)prod.QteMoisProchain / max * 150 : 0;
            }

            // Invoke runs synchronously on the UI dispatcher, so the bindings update on the UI
            // thread before IsLoading is reset.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Result = res;
                IsEmpty = res.NbProduits == 0;
            });
        }
        finally
        {
            IsLoading = false;
            // The flag is cleared before the call, so the replay reads the latest MoisReference,
            // and a change during the replay queues one more load.
            if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
        }
    }

    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // The view reloads only when nothing with products is loaded yet, so returning to the tab
        // keeps the existing data.
        if (Result == null || Result.NbProduits == 0)
            await LoadAsync();
    }

    /// <summary>
    /// Returning true lets the region reuse this instance for every navigation to the view.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext) { }

    #region Commande d'application

    public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
    {
        Caption = "Projections chroniques",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ProjectionsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ProjectionsSidebar2.png",
        ToolTip = "Projette les renouvellements de traitements chroniques à venir"
    };

    private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/ProjectionsSidebar1.png";

    private static async Task AppCommandAction()
    {
        // Navigation runs on the UI dispatcher, and the target is named by the view class's name.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            PrincipalViewModel.RegionManager.RequestNavigate(
                "TabRegion",
                nameof(ProjectionsChroniquesView));
        });
    }
    #endregion
}
