/*
 * Supplies the fixed search criteria for SessionSet searches: a prefix match on the register name
 * reached through PosteSet, then inclusive lower and upper bounds on the opening and the closing
 * dates.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

/// <summary>
/// Each call to the override builds a new list, so callers may change it without affecting later
/// calls.
/// </summary>
public class SessionFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<SessionSet>
{
    /// <summary>
    /// DateOuverture and DateCloture each appear twice, giving the start and the end of a range.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
    [
        new FixedCriterionDefinition("PosteSet.NomCaisse")
            { InitialOperator = SearchOperator.StartsWith },
        new FixedCriterionDefinition("DateOuverture")
            { InitialOperator = SearchOperator.GreaterThanOrEqual },
        new FixedCriterionDefinition("DateOuverture")
            { InitialOperator = SearchOperator.LessThanOrEqual },
        new FixedCriterionDefinition("DateCloture")
            { InitialOperator = SearchOperator.GreaterThanOrEqual },
        new FixedCriterionDefinition("DateCloture")
            { InitialOperator = SearchOperator.LessThanOrEqual },
    ];
}
