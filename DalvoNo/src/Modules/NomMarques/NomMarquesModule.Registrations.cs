using Prism.Ioc;
using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.NomMarques;

public partial class NomMarquesModule
{
    /// <summary>
    /// The brand-name list (sidebar "Noms de marque") and its search criteria.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<NomMarque>, NomMarquesFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<NomMarqueView, NomMarqueViewModel>();
    }
}
