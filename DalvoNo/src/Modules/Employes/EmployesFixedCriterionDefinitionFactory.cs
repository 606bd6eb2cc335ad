/*
 * Supplies the fixed search criteria for employees on Nom, Prenom and NSS, each starting with a
 * Contains operator so that a partial entry still matches.
 */
using System.Collections.Generic;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes;

public class EmployesFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<EmployeSet>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // The capacity matches the three definitions added below.
        return new List<FixedCriterionDefinition>(capacity: 3)
        {
            new FixedCriterionDefinition("Nom") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition("Prenom") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition("NSS") { InitialOperator = SearchOperator.Contains }
        };
    }
}
