/*
 * Prism module that registers DepotsView with DepotsViewModel for region navigation; OnInitialized
 * does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Configurations.Depots;

public class DepotsModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider) { }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<DepotsView, DepotsViewModel>();
    }
}
