using Prism.Ioc;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Medicaments;

public partial class MedicamentsModule
{
    /// <summary>
    /// The medicines list (sidebar "Médicaments") and its search criteria.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<SPMedicament>, MedicamentsFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<MedicamentsView, MedicamentsViewModel>();
    }
}
