/*
 * Loads stock value per dimension and the reference count in one repository call, exposes them for
 * binding, then publishes a summary labelled with today's date. LoadAsync ignores calls made while
 * a load is running. Navigation triggers a load only while NbReferences is 0.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Statistiques.Synthese;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace DalvoNo.Modules.Statistiques.ValeurStock
{
    /// <summary>
    /// Dashboard de la valeur du stock. Publie sa synthese dans le
    /// panneau dedie (pattern identique StockDashboardViewModel).
    /// </summary>
    [SecureResource(ModuleResources.StatistiquesStock)]
    public class ValeurStockViewModel : BindableBase, INavigationAware
    {
        private readonly ValeurStockRepository _repo;
        private bool _isLoading;
        private List<ValeurStockDimension> _dimensions = new();
        private int _nbReferences;

        /// <summary>Synthese interne publiee dans le panneau 3 de la vue.</summary>
        public SyntheseViewModel Synthese { get; } = new SyntheseViewModel("Valeur de stock");

        public ValeurStockViewModel(ValeurStockRepository repository)
        {
            _repo = repository;
            // Disabled during a load, and ObservesProperty re-queries CanExecute when IsLoading
            // changes.
            RefreshCommand = new DelegateCommand(async () => await LoadAsync(), () => !IsLoading)
                .ObservesProperty(() => IsLoading);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public DelegateCommand RefreshCommand { get; }

        public List<ValeurStockDimension> Dimensions
        {
            get => _dimensions;
            set => SetProperty(ref _dimensions, value);
        }

        public int NbReferences
        {
            get => _nbReferences;
            set => SetProperty(ref _nbReferences, value);
        }

        private async Task LoadAsync()
        {
            // A call made during a load is dropped, not deferred, so that request is lost.
            if (IsLoading)
                return;
            IsLoading = true;
            try
            {
                // On any failure, SafeAsync returns an empty list and a count of 0, leaving the
                // panels empty.
                var (dimensions, refs) = await SafeAsync(
                    () => _repo.GetValeurAsync(), (new List<ValeurStockDimension>(), 0));

                // Mise a jour UI sur le thread UI (convention repo du projet).
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Dimensions = dimensions;
                    NbReferences = refs;
                });

                // The summary is built from the local results. The label is today's date because
                // the value is a snapshot, not a window.
                Synthese.Publier(
                    () => ValeurStockSynthese.Construire(dimensions, refs),
                    $"Instantané du {DateTime.Today:dd/MM/yyyy}");
            }
            finally
            {
                // Reset in finally so an exception from the dispatcher or Publier does not leave
                // RefreshCommand disabled.
                IsLoading = false;
            }
        }

        /// <summary>Execute une requete dashboard ; valeur neutre si indisponible.</summary>
        private static async Task<T> SafeAsync<T>(Func<Task<T>> f, T fallback)
        {
            try { return await f(); }
            catch { return fallback; }
        }

        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // An empty stock or a failed load leaves NbReferences at 0, so the data is requested
            // again on the next visit.
            if (NbReferences == 0)
                await LoadAsync();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext) { }

        private static async Task AppCommandAction()
        {
            // Navigates on the UI dispatcher using the literal view name "ValeurStockView".
            await Application.Current.Dispatcher.InvokeAsync(() =>
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ValeurStockView"));
        }

        public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
        {
            Caption = "Valeur de stock",
            Icon1Path = "pack://application:,,,/Ressources/Icons/StockDashboardSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/StockDashboardSidebar2.png",
            ToolTip = "Valeur du stock en prix de vente et d'achat (TTC/HT), par catégorie de produit"
        };
    }
}
