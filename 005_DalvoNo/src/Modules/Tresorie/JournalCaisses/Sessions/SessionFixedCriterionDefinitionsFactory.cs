using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public class SessionFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<SessionSet>
{
    /// <summary>
    /// DateOuverture and DateCloture each appear twice, giving both a range criterion and a
    /// single-day criterion.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
    [
        new FixedCriterionDefinition("PosteSet.NomCaisse")
            { InitialOperator = SearchOperator.StartsWith },
        new FixedCriterionDefinition("DateOuverture")
            { InitialOperator = SearchOperator.Between },
        new FixedCriterionDefinition("DateOuverture")
            { InitialOperator = SearchOperator.SameDay },
        new FixedCriterionDefinition("DateCloture")
            { InitialOperator = SearchOperator.Between },
        new FixedCriterionDefinition("DateCloture")
            { InitialOperator = SearchOperator.SameDay },
    ];
}
