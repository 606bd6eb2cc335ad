/*
 * Prism module part whose OnInitialized hook does nothing after loading.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Produits.Services;

public partial class ServicesModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
        
    }
}
