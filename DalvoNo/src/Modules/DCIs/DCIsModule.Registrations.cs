using Prism.Ioc;
using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.DCIs;

public partial class DCIsModule
{
    /// <summary>
    /// The DCI list (sidebar "DCIs") with the medicines of each DCI, and its search criteria.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<DCI>, DCIsFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<DCIView, DCIViewModel>();
    }
}
