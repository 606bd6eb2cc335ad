/*
 * Declares the three fixed DCI search criteria: Code and Nom starting with a prefix operator,
 * ValidePharmacien starting with equality.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.DCIs
{
    public class DCIsFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<DCI>
    {
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
        [
            new("Code") { InitialOperator = SearchOperator.StartsWith },
            new("Nom") { InitialOperator = SearchOperator.StartsWith },
            new("ValidePharmacien") { InitialOperator = SearchOperator.Equals }
        ];
    }
}
