using Prism.Ioc;
using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Formes;

public partial class FormesModule
{
    /// <summary>
    /// The dosage-form list (sidebar "Formes") and its search criteria.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<Forme>, FormesFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<FormeView, FormeViewModel>();
    }
}
