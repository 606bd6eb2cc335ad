/*
 * Supplies the fixed search criteria of the inventory journal: two on DateOuverture and two on
 * DateCloture. Each pair starts as a lower bound (>=) and an upper bound (<=), so a date range can
 * be entered for either date.
 */
using System.Collections.Generic;
using DalvoNo.Core.Searching;

using FixedCriterionDefinition = DalvoNo.Core.Searching.FixedCriterionDefinition;
using InventairesSet = DalvoNo.Models.InventairesSet;
using SearchOperator = DalvoNo.Core.Searching.SearchOperator;

namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>
/// Inventaires journal - fixed-criterion definitions factory.
/// The opening and closing date bounds are fixed criteria.
/// </summary>
public class InventairesFixedCriterionDefinitionsFactory
    : FixedCriterionDefinitionsFactory<InventairesSet>
{
    /// <summary>
    /// A new list is built on each call, so a caller can change the returned list without affecting
    /// later calls.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
    [
        new("DateOuverture") { InitialOperator = SearchOperator.GreaterThanOrEqual },
        new("DateOuverture") { InitialOperator = SearchOperator.LessThanOrEqual },
        new("DateCloture") { InitialOperator = SearchOperator.GreaterThanOrEqual },
        new("DateCloture") { InitialOperator = SearchOperator.LessThanOrEqual }
    ];
}
