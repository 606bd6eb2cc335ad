/*
 * Supplies the seven fixed search criteria offered for ProduitSet, each pairing a property path
 * with the operator it starts with. Most start with Contains, but the barcode starts with Equals,
 * so a partial code does not match by default. Paths reach into related data, such as the client
 * of a sale through the product's lines. The manufacturer-name criterion also checks equivalent
 * paths on two other product kinds.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
namespace DalvoNo.Modules.Produits;
public class ProduitsFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<ProduitSet>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // Shared prefix for the three client criteria, so all of them follow the same route from
        // product lines to the sale's client.
        const string clientNavPath = "LigneEntrees.LigneSortieSets.Sortie(SortieVenteSetBase).ClientSet";

        return
        [
            new FixedCriterionDefinition(nameof(ProduitSet.NomCommercial))
                { InitialOperator = SearchOperator.Contains },

            new FixedCriterionDefinition(nameof(ProduitSet.CodeBarre))
                { InitialOperator = SearchOperator.Equals },

            new FixedCriterionDefinition($"(SPMedicament).{nameof(SPMedicament.DCI)}.Nom")
                { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition($"(SPMedicament).{nameof(SPMedicament.Fabricant)}.Nom")
            {
                InitialOperator = SearchOperator.Contains,
                OrAlsoPropertyPaths =
                [
                    $"({nameof(ParapharmacieSet)}).{nameof(ParapharmacieSet.Fabricant)}.Nom",
                    $"({nameof(IngredientPreparationSet)}).{nameof(IngredientPreparationSet.FabricantNav)}.Nom",
                ]
            },

            new FixedCriterionDefinition($"{clientNavPath}.{nameof(ClientSet.Nom)}") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition($"{clientNavPath}.{nameof(ClientSet.Prenom)}") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition($"{clientNavPath}.{nameof(ClientSet.NSS)}") { InitialOperator = SearchOperator.Contains },
        ];
    }
}
