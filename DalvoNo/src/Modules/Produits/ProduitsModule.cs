/*
 * Hooks module start-up: when Prism initializes the module, it runs TraceService.Installer.
 */
using Prism.Modularity;
using DalvoNo.Modules.Produits.Trace;
namespace DalvoNo.Modules.Produits;
public partial class ProduitsModule : IModule
{
    public void OnInitialized(Prism.Ioc.IContainerProvider containerProvider)
    {
        TraceService.Installer();
    }
}
