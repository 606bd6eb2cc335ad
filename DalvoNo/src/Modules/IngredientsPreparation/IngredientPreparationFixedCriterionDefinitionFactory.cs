/*
 * Declares the fixed search criteria for IngredientPreparationSet: NomCommercial and CodeBarre.
 * Each starts on Contains, so a partial name or partial barcode matches.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.IngredientsPreparation;

public class IngredientPreparationFixedCriterionDefinitionFactory
    : FixedCriterionDefinitionsFactory<IngredientPreparationSet>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        return
        [
            new FixedCriterionDefinition("NomCommercial")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition("CodeBarre")
            {
                InitialOperator = SearchOperator.Contains
            }
        ];
    }
}
