/*
 * Prism module for the Fabricant screens; its OnInitialized hook does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;
using DalvoNo.Core.Searching;

namespace DalvoNo.Modules.Fabricants;

public partial class FabricantsModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
       
    }
}
