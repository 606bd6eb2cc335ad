/*
 * Supplies the stock list with its fixed search fields. Each call to GetFixedCriterionDefinitions
 * builds a new list of nine definitions, each a dotted property path from StockSet through
 * LigneEntreeSet with an editable value and a starting operator. Text fields such as product name,
 * lot and supplier entry number start on Contains, while barcode and the bulk flag start on
 * Equals. The supplier entry number is reached through Entree with a segment in parentheses naming
 * EntreeFournisseurSet, the type that declares Numero.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Lots;

/// <summary>
/// The class holds no state, so any instance yields the same definitions. Each path is a string
/// concatenation in which the char '.' joins the names. For example, the barcode path evaluates to
/// "LigneEntreeSet.CodeBarre", and the entry number path to
/// "LigneEntreeSet.Entree.(EntreeFournisseurSet).Numero". When editing a path, keep this exact
/// spelling of dots and parentheses.
/// </summary>
public class StockFixedCriterionDefinitionsFactory
  : FixedCriterionDefinitionsFactory<StockSet>
{
  /// <summary>
  /// Fixed search fields of the stock list. Each path is built from nameof, so renaming a property
  /// keeps the path in step.
  /// </summary>
  public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
  {
    // Expiration and entry date each appear twice, After then Before, so together they give a
    // range.
    return
    [
      new FixedCriterionDefinition(nameof(StockSet.LigneEntreeSet)
                                    + '.' + nameof(StockSet.LigneEntreeSet.CodeBarre))
      {
        // Each value is left editable; only the field and starting operator are fixed.
        IsValueFixed = false,
        InitialOperator = SearchOperator.Equals,
      },
      new FixedCriterionDefinition(nameof(StockSet.LigneEntreeSet)
                                    + '.' + nameof(StockSet.LigneEntreeSet.Produit)
                                    + '.' + nameof(StockSet.LigneEntreeSet.Produit.NomCommercial))
      {
        IsValueFixed = false,
        InitialOperator = SearchOperator.Contains,
      },
      new FixedCriterionDefinition(nameof(StockSet.LigneEntreeSet)
                                    +'.'+nameof(StockSet.LigneEntreeSet.Lot))
      {
        IsValueFixed = false,
        InitialOperator = SearchOperator.Contains,
      },
      new FixedCriterionDefinition(nameof(StockSet.LigneEntreeSet)
                                    +'.'+nameof(StockSet.LigneEntreeSet.Expiration))
      {
        IsValueFixed = false,
        InitialOperator = SearchOperator.GreaterThan,
      },
      new FixedCriterionDefinition(nameof(StockSet.LigneEntreeSet)
                                    +'.'+nameof(StockSet.LigneEntreeSet.Expiration))
      {
        IsValueFixed = false,
        InitialOperator = SearchOperator.LessThan,
      },
      new FixedCriterionDefinition(nameof(StockSet.LigneEntreeSet)
                                    +'.'+nameof(StockSet.LigneEntreeSet.Entree)
                                    + '.' + nameof(StockSet.LigneEntreeSet.Entree.DateEntree))
      {
        IsValueFixed = false,
        InitialOperator = SearchOperator.GreaterThan,
      },
      new FixedCriterionDefinition(nameof(StockSet.LigneEntreeSet)
                                    +'.'+nameof(StockSet.LigneEntreeSet.Entree)
                                    + '.' + nameof(StockSet.LigneEntreeSet.Entree.DateEntree))
      {
        IsValueFixed = false,
        InitialOperator = SearchOperator.LessThan,
      },
      new FixedCriterionDefinition(nameof(StockSet.LigneEntreeSet)
                                    +'.'+nameof(StockSet.LigneEntreeSet.Entree)
                                    + ".(" + nameof(EntreeFournisseurSet) + ")." + nameof(EntreeFournisseurSet.Numero))
      {
        IsValueFixed = false,
        InitialOperator = SearchOperator.Contains,
      },

      new FixedCriterionDefinition(nameof(StockSet.LigneEntreeSet)
                                    + '.' + nameof(StockSet.LigneEntreeSet.IsVrac))
      {
        IsValueFixed = false,
        InitialOperator = SearchOperator.Equals,
      },
    ];
  }

  /// <summary>
  /// Parameterless constructor.
  /// </summary>
  public StockFixedCriterionDefinitionsFactory() { }
}
