using Prism.Ioc;
using Prism.Modularity;

namespace DalvoNo.Modules.Sorties.Ventes;

public partial class VentesModule : IModule
{
    /// <summary>
    /// Nothing to do after initialization; registrations happen elsewhere in this module.
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider) { }
}
