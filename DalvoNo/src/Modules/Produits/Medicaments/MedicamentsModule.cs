/*
 * Prism module for medicines; its OnInitialized hook performs no work.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using Prism.Unity;

namespace DalvoNo.Modules.Produits.Medicaments;

public partial class MedicamentsModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider) { }
}
