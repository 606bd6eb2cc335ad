/*
 * Lists the fixed search criteria for inventory lines. Each criterion is a property path on
 * LigneInventaireSet with its starting operator. Nested paths such as
 * LigneEntreeSet.Produit.NomCommercial reach through related entities. Expiration appears twice,
 * as a lower and an upper bound, so a date range can be entered.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>
/// Critères fixes de recherche des lignes d'un inventaire.
/// </summary>
public class LigneInventaireFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<LigneInventaireSet>
{
    /// <summary>
    /// Inventory id and bar code start as exact matches. Depot, product name and lot start as
    /// contains. QteDiff starts as equals, so entering 0 finds lines whose count matched the stock.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
    [
        new FixedCriterionDefinition(nameof(LigneInventaireSet.InventairesSetId)) { InitialOperator = SearchOperator.Equals },
        new FixedCriterionDefinition($"{nameof(LigneInventaireSet.DepotSet)}.{nameof(DepotSet.Designation)}") { InitialOperator = SearchOperator.Contains },
        new FixedCriterionDefinition($"{nameof(LigneInventaireSet.LigneEntreeSet)}.{nameof(LigneEntreeSet.Produit)}.{nameof(ProduitSet.NomCommercial)}") { InitialOperator = SearchOperator.Contains },
        new FixedCriterionDefinition($"{nameof(LigneInventaireSet.LigneEntreeSet)}.{nameof(LigneEntreeSet.CodeBarre)}") { InitialOperator = SearchOperator.Equals },
        new FixedCriterionDefinition($"{nameof(LigneInventaireSet.LigneEntreeSet)}.{nameof(LigneEntreeSet.Lot)}") { InitialOperator = SearchOperator.Contains },
        // Bornes sur l'expiration du lot.
        new FixedCriterionDefinition($"{nameof(LigneInventaireSet.LigneEntreeSet)}.{nameof(LigneEntreeSet.Expiration)}") { InitialOperator = SearchOperator.GreaterThanOrEqual },
        new FixedCriterionDefinition($"{nameof(LigneInventaireSet.LigneEntreeSet)}.{nameof(LigneEntreeSet.Expiration)}") { InitialOperator = SearchOperator.LessThanOrEqual },
        new FixedCriterionDefinition(nameof(LigneInventaireSet.QteDiff)) { InitialOperator = SearchOperator.Equals },
    ];
}
