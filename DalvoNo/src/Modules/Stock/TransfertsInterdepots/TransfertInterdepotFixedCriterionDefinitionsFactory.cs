/*
 * Supplies the fixed search criteria of the inter-depot transfer journal.
 */
using System.Collections.Generic;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.TransfertsInterdepots;

/// <summary>
/// Transfer journal: the date bounds and the depots are fixed criteria.
/// </summary>
public class TransfertInterdepotFixedCriterionDefinitionsFactory
    : FixedCriterionDefinitionsFactory<TransfertInterdepotSet>
{
    /// <summary>
    /// Date appears twice, once with greater-or-equal and once with less-or-equal, giving a from/to
    /// range. The depot criteria match part of the Designation through the DepotSource and
    /// DepotDestination paths. A new list is built on each call.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
    [
        new("Date") { InitialOperator = SearchOperator.GreaterThanOrEqual },
        new("Date") { InitialOperator = SearchOperator.LessThanOrEqual },
        new("DepotSource.Designation") { InitialOperator = SearchOperator.Contains },
        new("DepotDestination.Designation") { InitialOperator = SearchOperator.Contains }
    ];
}
