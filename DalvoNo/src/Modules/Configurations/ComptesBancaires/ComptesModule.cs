/*
 * Prism module that registers ComptesView with ComptesViewModel for region navigation;
 * OnInitialized does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Configurations.ComptesBancaires;

public class ComptesModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider) { }

    public void RegisterTypes(IContainerRegistry containerRegistry) => containerRegistry.RegisterForNavigation<ComptesView, ComptesViewModel>();
}
