/*
 * Declares Nom, Telephone and Adresse of FournisseurSet as its fixed search criteria, in that
 * order, using nameof so renaming a property keeps these entries in step.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs.DalvoNo.Modules.Fournisseurs.Prestataires;

public class FournisseurSetFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<FournisseurSet>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        return
        [
            new FixedCriterionDefinition(nameof(FournisseurSet.Nom)),
            new FixedCriterionDefinition(nameof(FournisseurSet.Telephone)),
            new FixedCriterionDefinition(nameof(FournisseurSet.Adresse))
        ];
    }
}
