/*
 * Supplies the fixed search criteria for sale lines. Product name, barcode and lot are matched
 * with Contains, and the prescription order number with Equals. Lot expiry and sale date each get
 * a from/to range, built as two definitions on the same path: one with >= and one with <=.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.LotsSorties;

/// <summary>
/// Fabrique les critères fixes pour <see cref="LigneSortieSet"/>.
/// </summary>
public class LotsSortiesFixedCriterionDefinitionsFactory
: FixedCriterionDefinitionsFactory<LigneSortieSet>
{
    // == Fabrique ==

    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // A new list is built on each call, so one caller's changes to it never reach another
        // caller.
        return
        [
            new FixedCriterionDefinition("LigneEntreesSet.Produit.NomCommercial")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition("LigneEntreesSet.CodeBarre")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition("LigneEntreesSet.Lot")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition("LigneEntreesSet.Expiration")
            {
                InitialOperator = SearchOperator.GreaterThanOrEqual
            },
            new FixedCriterionDefinition("LigneEntreesSet.Expiration")
            {
                InitialOperator = SearchOperator.LessThanOrEqual
            },
            new FixedCriterionDefinition("Sortie.Date")
            {
                InitialOperator = SearchOperator.GreaterThanOrEqual
            },
            new FixedCriterionDefinition("Sortie.Date")
            {
                InitialOperator = SearchOperator.LessThanOrEqual
            },
            new FixedCriterionDefinition("NumeroOrdreOrdonnancier")
            {
                InitialOperator = SearchOperator.Equals
            }
        ];
    }
}
