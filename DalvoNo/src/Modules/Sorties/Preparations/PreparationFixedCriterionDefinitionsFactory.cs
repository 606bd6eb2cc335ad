/*
 * Supplies the preset search criteria for the preparations journal, whose view model hands a new
 * instance of this factory to its search view model. Each call builds a fresh list, pairing a
 * property path on Preparation with the operator that criterion starts with.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Preparations;

/// <summary>
/// Derives from the generic factory typed on Preparation and overrides just the list of
/// definitions.
/// </summary>
public class PreparationFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<Preparation>
{
    /// <summary>
    /// Date and Expiration each appear twice, with &gt;= and &lt;=, to give a from/to range for
    /// each.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // Paths are built from nameof parts joined by dots, so renaming a model property breaks
        // the build instead of the search. The last two paths run through the sale lines and their
        // entry lines to reach the product name and the barcode. Name, product and barcode
        // criteria start with Contains.
        return
        [
            new FixedCriterionDefinition(nameof(Preparation.Date))
            {
                InitialOperator = SearchOperator.GreaterThanOrEqual
            },
            new FixedCriterionDefinition(nameof(Preparation.Date))
            {
                InitialOperator = SearchOperator.LessThanOrEqual
            },
            new FixedCriterionDefinition(nameof(Preparation.Expiration))
            {
                InitialOperator = SearchOperator.GreaterThanOrEqual
            },
            new FixedCriterionDefinition(nameof(Preparation.Expiration))
            {
                InitialOperator = SearchOperator.LessThanOrEqual
            },
            new FixedCriterionDefinition($"{nameof(Preparation.ClientSet)}.{nameof(ClientSet.Nom)}")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition($"{nameof(Preparation.ClientSet)}.{nameof(ClientSet.Prenom)}")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition($"{nameof(Preparation.LigneSortieSets)}" +
                $".{nameof(LigneSortieSet.LigneEntreesSet)}" +
                $".{nameof(LigneEntreeSet.Produit)}.{nameof(ProduitSet.NomCommercial)}")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition($"{nameof(Preparation.LigneSortieSets)}" +
                $".{nameof(LigneSortieSet.LigneEntreesSet)}" +
                $".{nameof(LigneEntreeSet.CodeBarre)}")
            {
                InitialOperator = SearchOperator.Contains
            }
        ];
    }
}
