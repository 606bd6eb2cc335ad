/*
 * Declares the fixed search criteria for Fabricant: Nom and Pays. Each starts with the Contains
 * operator, so entering part of a name or country matches any value containing it.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fabricants;

public class FabricantsFixedCriterionDefinitionFactory
    : FixedCriterionDefinitionsFactory<DalvoNo.Models.SyncMirror.Fabricant>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        return
        [
            new FixedCriterionDefinition("Nom")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition("Pays")
            {
                InitialOperator = SearchOperator.Contains
            }
        ];
    }
}
