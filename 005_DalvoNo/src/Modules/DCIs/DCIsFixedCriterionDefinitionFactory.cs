using DalvoNo.Core.Searching;
using DalvoNo.Models.SyncMirror;

namespace DalvoNo.Modules.DCIs
{
    public class DCIsFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<DCI>
    {
        /// <summary>
        /// Code and Nom default to prefix search; ValidePharmacien is a flag, so it defaults to
        /// equality.
        /// </summary>
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
        [
            new("Code") { InitialOperator = SearchOperator.BeginsWith },
            new("Nom") { InitialOperator = SearchOperator.BeginsWith },
            new("ValidePharmacien") { InitialOperator = SearchOperator.Equals }
        ];
    }
}
