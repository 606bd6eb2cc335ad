/*
 * Supplies the fixed search criteria for adjustment entries, each built from a dotted property
 * path and a starting comparison operator. Line-level paths go through LigneEntrees, and the
 * product-name path goes on through Produit.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Regularisation;

/// <summary>
/// Fixed search filters for the adjustment journal: text fields match by substring, the date pair
/// forms a from/to range, and the net total is a minimum.
/// </summary>
public class RegularisationFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<EntreeRegularisationSet>
{
    /// <summary>
    /// A new list is built on every call, so changing the returned definitions never affects later
    /// calls.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // DateEntree appears twice with the same path, so the two are told apart only by their
        // operator and position. The NomCommercial segment is a literal string rather than nameof,
        // so a rename there is not checked when compiling.
        return new()
            {
                new FixedCriterionDefinition(nameof(EntreeRegularisationSet.Motif))
                {
                    // Each text field here begins as a Contains match.
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition(nameof(EntreeRegularisationSet.LigneEntrees)  + "." + nameof(LigneEntreeSet.CodeBarre))
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition(nameof(EntreeRegularisationSet.LigneEntrees)  + "." + nameof(LigneEntreeSet.Produit)  + ".NomCommercial")
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition(nameof(EntreeRegularisationSet.LigneEntrees) + "." + nameof(LigneEntreeSet.Lot))
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition(nameof(EntreeRegularisationSet.DateEntree))
                {
                    InitialOperator = SearchOperator.GreaterThanOrEqual
                },
                new FixedCriterionDefinition(nameof(EntreeRegularisationSet.DateEntree))
                {
                    InitialOperator = SearchOperator.LessThanOrEqual
                },
                new FixedCriterionDefinition(nameof(EntreeRegularisationSet.TotalNet))
                {
                    InitialOperator = SearchOperator.GreaterThanOrEqual
                }
            };
    }
}
