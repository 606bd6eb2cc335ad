using Prism.Ioc;
using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.Produits.DCIInteractions;

public partial class DCIInteractionsModule
{
    /// <summary>
    /// The drug-interaction reference (sidebar "Interactions DCI") and its search criteria.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<DCIInteraction>, DCIInteractionsFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<DCIInteractionView, DCIInteractionViewModel>();
    }
}
