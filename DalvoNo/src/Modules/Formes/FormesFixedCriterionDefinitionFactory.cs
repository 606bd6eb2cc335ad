/*
 * Declares the fixed search criteria for Forme: Nom and NomNormalise. Both start on Contains, so a
 * fragment typed in either field matches any value that includes it.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Formes;

public class FormesFixedCriterionDefinitionFactory
    : FixedCriterionDefinitionsFactory<DalvoNo.Models.SyncMirror.Forme>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        return
        [
            new FixedCriterionDefinition("Nom")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition("NomNormalise")
            {
                InitialOperator = SearchOperator.Contains
            }
        ];
    }
}
