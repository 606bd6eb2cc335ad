/*
 * A module whose OnInitialized hook does no work after container setup.
 */
using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Employes;

public partial class EmployesModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
