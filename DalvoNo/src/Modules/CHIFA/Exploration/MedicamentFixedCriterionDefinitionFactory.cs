using DalvoNo.Core.Searching;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>Critères fixes (nom commercial, DCI, laboratoire, code médic) pour la recherche du catalogue CHIFA.</summary>
public class MedicamentFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<Medicament>
{
    /// <summary>
    /// The three name fields start with StartsWith so that typing a prefix finds matches;
    /// CodeMedic keeps the default operator.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        return new List<FixedCriterionDefinition>
        {
            new FixedCriterionDefinition("NomCom") { InitialOperator = SearchOperator.StartsWith },
            new FixedCriterionDefinition("NomDci") { InitialOperator = SearchOperator.StartsWith },
            new FixedCriterionDefinition("Laboratoire") { InitialOperator = SearchOperator.StartsWith },
            new FixedCriterionDefinition("CodeMedic")
        };
    }
}
