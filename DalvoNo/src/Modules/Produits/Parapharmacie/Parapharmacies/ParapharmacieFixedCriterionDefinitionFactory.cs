/*
 * Supplies the fixed search criteria for ParapharmacieSet: commercial name, barcode, manufacturer
 * name, and three criteria on the client reached through the product's sales lines. Barcode starts
 * with StartsWith and every other criterion starts with Contains.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Parapharmacie.Parapharmacies;

public class ParapharmacieFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<ParapharmacieSet>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // Path shared by the three client criteria, from incoming lines through outgoing lines to
        // the sale's client; changing it alters all three property paths at once.
        var clientProp = "LigneEntrees.LigneSortieSets.Sortie(SortieVenteSetBase).ClientSet";
        return
        [
            new FixedCriterionDefinition("NomCommercial")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition("CodeBarre")
            {
                InitialOperator = SearchOperator.StartsWith
            },
            new FixedCriterionDefinition("Fabricant.Nom")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition($"{clientProp}.Nom")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition($"{clientProp}.Prenom")
            {
                InitialOperator = SearchOperator.Contains
            },
            new FixedCriterionDefinition($"{clientProp}.NSS")
            {
                InitialOperator = SearchOperator.Contains
            }
        ];
    }
}
