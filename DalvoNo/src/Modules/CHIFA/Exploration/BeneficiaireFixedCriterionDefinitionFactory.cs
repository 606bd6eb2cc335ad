/*
 * Supplies the fixed search criteria for beneficiaries. The insured number keeps its default
 * operator, while surname and first name start out as starts-with matches.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration
{
    public class BeneficiaireFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<Beneficiaire>
    {
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            return new List<FixedCriterionDefinition>
            {
                new("NumAssure"),
                new("Nom") { InitialOperator = SearchOperator.StartsWith },
                new("Prenom") { InitialOperator = SearchOperator.StartsWith }
            };
        }
    }
}
