/*
 * Declares Nom, Telephone1 and Adresse of PharmaciePartenaireSet as fixed search criteria, in that
 * order, naming them with nameof so a property rename keeps them in step.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.Pharmacies;

public class PharmaciePartenaireSetFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<PharmaciePartenaireSet>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        return
        [
            new FixedCriterionDefinition(nameof(PharmaciePartenaireSet.Nom)),
            new FixedCriterionDefinition(nameof(PharmaciePartenaireSet.Telephone1)),
            new FixedCriterionDefinition(nameof(PharmaciePartenaireSet.Adresse))
        ];
    }
}
