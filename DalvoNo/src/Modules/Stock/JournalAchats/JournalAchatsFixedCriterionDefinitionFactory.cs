/*
 * Declares the search criteria that the purchase journal always shows, each tied to a property
 * path on EntreeSet and a starting operator. The number and supplier criteria name an entry path
 * and list the matching credit-note path in OrAlsoPropertyPaths, so one text covers both document
 * kinds. All the text criteria start as Contains.
 */
using System.Collections.Generic;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.JournalAchats
{
    /// <summary>
    /// Critères fixes de la recherche du journal des achats : numéro et
    /// fournisseur (entrée ou avoir), employé, période.
    /// </summary>
    public class JournalAchatsFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<EntreeSet>
    {
        /// <summary>
        /// Two criteria share DateEntree: the GreaterThan one is the period's lower bound and the
        /// LessThan one is its upper bound.
        /// </summary>
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
            => new()
            {
                new FixedCriterionDefinition("(EntreeFournisseurSet).Numero")
                {
                    InitialOperator = SearchOperator.Contains,
                    OrAlsoPropertyPaths = new[] { "(EntreeAvoirSet).Numero" }
                },
                new FixedCriterionDefinition("(EntreeFournisseurSet).Fournisseur.Nom")
                {
                    InitialOperator = SearchOperator.Contains,
                    OrAlsoPropertyPaths = new[] { "(EntreeAvoirSet).Fournisseur.Nom" }
                },
                new FixedCriterionDefinition("EmployeSet.Nom")
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition(nameof(EntreeSet.DateEntree))
                {
                    InitialOperator = SearchOperator.GreaterThan
                },
                new FixedCriterionDefinition(nameof(EntreeSet.DateEntree))
                {
                    InitialOperator = SearchOperator.LessThan
                }
            };
    }
}
