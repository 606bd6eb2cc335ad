using Prism.Ioc;
using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Fabricants;

public partial class FabricantsModule
{
    /// <summary>
    /// The manufacturer list (sidebar "Fabricants") and its search criteria.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<Fabricant>, FabricantsFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<FabricantView, FabricantViewModel>();
    }
}
