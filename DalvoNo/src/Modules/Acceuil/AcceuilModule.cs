/*
 * Prism module for the home screen: registers its repository and view model as container
 * singletons and does nothing after initialization.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Acceuil
{
    public class AcceuilModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<AcceuilRepository>();
            containerRegistry.RegisterSingleton<AcceuilViewModel>();
        }
    }
}
