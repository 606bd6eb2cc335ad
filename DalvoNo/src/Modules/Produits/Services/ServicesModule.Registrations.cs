using Prism.Ioc;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Services;

public partial class ServicesModule
{
    /// <summary>
    /// The pharmacy services catalogue (sidebar "Services") and its search criteria.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<ServicePharmacieSet>, ServicesFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<ServicesView, ServicesViewModel>();
    }
}
