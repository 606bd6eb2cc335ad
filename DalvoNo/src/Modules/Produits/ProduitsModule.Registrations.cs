using Prism.Ioc;
using DalvoNo.Modules.Produits.Blocages;
using DalvoNo.Modules.Produits.Fusion;

namespace DalvoNo.Modules.Produits;

public partial class ProduitsModule
{
    /// <summary>
    /// The unified product catalogue (sidebar "Produits") with its merge dialog, and the sale
    /// blocks: their list tab and the block dialog opened on a lot. The stock trace window is
    /// built by TraceService, installed in OnInitialized.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterForNavigation<PrincipleProduitsView, PrincipleProduitsViewModel>();
        containerRegistry.RegisterDialog<FusionnerProduitsView, FusionnerProduitsViewModel>();
        containerRegistry.RegisterForNavigation<BlocagesVenteView, BlocagesVenteViewModel>();
        containerRegistry.RegisterDialog<BlocageVenteView, BlocageVenteViewModel>();
    }
}
