/*
 * Prism module that registers PostesView with PostesViewModel for region navigation and
 * FusionnerPostesView with its view model as a dialog, so both can be resolved by name;
 * initialization needs no further work.
 */
using DalvoNo.Modules.Configurations.Postes.Fusion;
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Configurations.Postes
{
    public class PostesModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
            // No action needed
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<PostesView, PostesViewModel>();
            containerRegistry.RegisterDialog<FusionnerPostesView, FusionnerPostesViewModel>();
        }
    }
}
