/*
 * Registers the exchanges view and its view model for Prism region navigation under the default
 * name "EchangesView". The initialization hook does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Stock.Echanges;

public class EchangesModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<EchangesView, EchangesViewModel>();
    }
}
