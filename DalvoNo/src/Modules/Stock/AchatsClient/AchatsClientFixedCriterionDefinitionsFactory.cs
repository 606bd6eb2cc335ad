/*
 * Builds the fixed search criteria for client purchase entries, each given as a property path on
 * the entity with an initial operator. The client is searched by name, first name and NSS, and the
 * lines by barcode and product commercial name. DateEntree appears twice, once with
 * GreaterThanOrEqual and once with LessThanOrEqual, so together the two bound a date range with
 * both ends included.
 */
using DalvoNo.Core.Searching;
using BrinoVan.DomainModels.Models;
using System.Collections.Generic;

namespace DalvoNo.Modules.Stock.AchatsClient
{
    /// <summary>
    /// The generic argument ties these criteria to EntreesAchatClientSet, the entity their paths
    /// are resolved against.
    /// </summary>
    public class AchatsClientFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<EntreesAchatClientSet>
    {
        /// <summary>
        /// The criteria paths are strings resolved against the entity, so their spelling,
        /// "CLientSet" included, must match the navigation property exactly.
        /// </summary>
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            // A fresh list is built on every call, so changing one returned list leaves later
            // calls untouched.
            return new List<FixedCriterionDefinition>
            {
                new FixedCriterionDefinition("CLientSet.Nom")
                {
                    // All five text criteria start with Contains; only the two date criteria start
                    // with comparison operators.
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition("CLientSet.Prenom")
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition("CLientSet.NSS")
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition(nameof(EntreesAchatClientSet.DateEntree))
                {
                    InitialOperator = SearchOperator.GreaterThanOrEqual
                },
                new FixedCriterionDefinition(nameof(EntreesAchatClientSet.DateEntree))
                {
                    InitialOperator = SearchOperator.LessThanOrEqual
                },
                new FixedCriterionDefinition($"{nameof(EntreesAchatClientSet.LigneEntrees)}.CodeBarre")
                {
                    InitialOperator = SearchOperator.Contains
                },
                new FixedCriterionDefinition($"{nameof(EntreesAchatClientSet.LigneEntrees)}.Produit.NomCommercial")
                {
                    InitialOperator = SearchOperator.Contains
                }
            };
        }
    }
}
