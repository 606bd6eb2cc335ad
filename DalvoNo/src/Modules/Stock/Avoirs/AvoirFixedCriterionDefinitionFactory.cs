/*
 * Supplies the fixed search fields for the EntreeAvoirSet journal, each a property path paired
 * with the operator it starts with.
 */
using System.Collections.Generic;
using Prism.Events;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Avoirs
{
    public class AvoirFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<EntreeAvoirSet>
    {
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() => new()
        {
            new ("Numero") { InitialOperator = SearchOperator.Contains },
            new ("Fournisseur.Nom") { InitialOperator = SearchOperator.Contains },
            new ("DateEntree") { InitialOperator = SearchOperator.GreaterThan },
            new ("DateEntree") { InitialOperator = SearchOperator.LessThan },
            new ("LigneAvoirSets.LigneEntreeSet.CodeBarre") { InitialOperator = SearchOperator.Contains },
            new ("LigneAvoirSets.LigneEntreeSet.Produit.NomCommercial") { InitialOperator = SearchOperator.Contains },
            new ("LigneAvoirSets.LigneEntreeSet.Lot") { InitialOperator = SearchOperator.Contains },
        };
    }
}
