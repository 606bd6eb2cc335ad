/*
 * Supplies eight fixed search criteria for the Reclamations space over EntreeFournisseurSet. Each
 * criterion is a property path built with nameof, joined by dots for nested paths, together with
 * an initial operator. Paths that start with LigneEntrees reach properties of the entry's lines
 * and of their products. DateEntree appears twice, once with GreaterThanOrEqual and once with
 * LessThanOrEqual, so the two can bound a date range.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.Reclamations
{
    /// <summary>
    /// Définit les critères de recherche fixes pour l'espace Réclamations.
    /// </summary>
    public class ReclamationsFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<EntreeFournisseurSet>
    {
        /// <summary>
        /// Récupère la liste des définitions de critères de recherche fixes pour l'espace Réclamations.
        /// </summary>
        /// <returns>Liste des définitions de critères de recherche fixes.</returns>
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            // The collection expression builds a new List on each call, and criteria come back in
            // the order written.
            return
            [
                new FixedCriterionDefinition(nameof(EntreeFournisseurSet.Numero))
                {
                    // Contains is the starting operator for every text path, including the entry
                    // number.
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition($"{nameof(EntreeFournisseurSet.Fournisseur)}.{nameof(FournisseurSet.Nom)}")
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition(nameof(EntreeFournisseurSet.DateEntree))
                {
                    InitialOperator = SearchOperator.GreaterThanOrEqual
                },
                new FixedCriterionDefinition(nameof(EntreeFournisseurSet.DateEntree))
                {
                    InitialOperator = SearchOperator.LessThanOrEqual
                },
                new FixedCriterionDefinition(nameof(EntreeFournisseurSet.Reclamation))
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition($"{nameof(EntreeFournisseurSet.LigneEntrees)}.{nameof(LigneEntreeSet.Reclamation)}")
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition($"{nameof(EntreeFournisseurSet.LigneEntrees)}.{nameof(LigneEntreeSet.Produit)}.{nameof(ProduitSet.NomCommercial)}")
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition($"{nameof(EntreeFournisseurSet.LigneEntrees)}.{nameof(LigneEntreeSet.Lot)}")
                {
                    InitialOperator = SearchOperator.Contains
                }
            ];
        }
    }
}
