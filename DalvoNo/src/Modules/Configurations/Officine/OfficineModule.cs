/*
 * Prism module that registers OfficineView with OfficineViewModel for region navigation; its
 * initialization step does nothing.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Configurations.Officine
{
    public class OfficineModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registered under the default name OfficineView, which AppCommandAction requests in
            // TabRegion.
            containerRegistry.RegisterForNavigation<OfficineView, OfficineViewModel>();
        }
    }
}
