using Prism.Ioc;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.IngredientsPreparation;

public partial class IngredientsPreparationModule
{
    /// <summary>
    /// The preparation-ingredient list (sidebar "Ingrédients préparation") and its search criteria.
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.Register<FixedCriterionDefinitionsFactory<IngredientPreparationSet>, IngredientPreparationFixedCriterionDefinitionFactory>();
        containerRegistry.RegisterForNavigation<IngredientPreparationView, IngredientPreparationViewModel>();
    }
}
