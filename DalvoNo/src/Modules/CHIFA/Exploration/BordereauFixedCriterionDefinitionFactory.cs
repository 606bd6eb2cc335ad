/*
 * Supplies the fixed search criteria for bordereaux: the slip number and the centre code, both
 * left at their default operator.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Modules.CHIFA.Models;

namespace DalvoNo.Modules.CHIFA.Exploration
{
    public class BordereauFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<Bordereau>
    {
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            return new List<FixedCriterionDefinition>
            {
                new("NumBord"),
                new("CodeCentre")
            };
        }
    }
}
