// Stand-in for Prism.Unity.PrismApplication (Prism.Unity/Prism.Wpf packages): the application base that builds the
// container, the shell and the modules.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism.Unity
{
    /// <summary>On startup: container (Unity), Prism services, RegisterTypes, module catalogue, shell (whose regions
    /// then exist), modules (RegisterTypes then OnInitialized), then OnInitialized (shows the shell).</summary>
    public abstract class PrismApplication : Application
    {
        IContainerExtension _container = null!;

        public IContainerProvider Container => _container;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ContainerLocator.SetContainerExtension(CreateContainerExtension);
            _container = ContainerLocator.Current;
            RegisterRequiredTypes(_container);
            RegisterTypes(_container);
            ViewModelLocationProvider.SetDefaultViewModelFactory(t => _container.Resolve(t));

            var catalog = CreateModuleCatalog();
            ConfigureModuleCatalog(catalog);
            _container.RegisterInstance(typeof(IModuleCatalog), catalog);

            var shell = CreateShell();
            if (shell is not null) InitializeShell(shell);
            InitializeModules(catalog);
            OnInitialized();
        }

        protected virtual IContainerExtension CreateContainerExtension() => new UnityContainerExtension();

        protected virtual void RegisterRequiredTypes(IContainerRegistry containerRegistry)
        {
            // Made here, on the UI thread, so ThreadOption.UIThread subscribers are called on it.
            containerRegistry.RegisterInstance<IEventAggregator>(new EventAggregator());
            containerRegistry.RegisterSingleton<IRegionBehaviorFactory, RegionBehaviorFactory>();
            containerRegistry.RegisterSingleton<IRegionManager, RegionManager>();
            containerRegistry.RegisterSingleton<IDialogService, DialogService>();
        }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract Window CreateShell();

        protected virtual void InitializeShell(Window shell) => MainWindow = shell;

        protected virtual IModuleCatalog CreateModuleCatalog() => new ModuleCatalog();

        protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog) { }

        protected virtual void InitializeModules(IModuleCatalog moduleCatalog) => moduleCatalog.Initialize(_container);

        protected virtual void OnInitialized() => MainWindow?.Show();
    }
}
