/*
 * Supplies the fixed search criteria for supplier orders, given to the journal's SearchViewModel:
 * supplier name, status, date, total amount and remark.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using System.Collections.Generic;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    public class CommandeSetFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<CommandeSet>
    {
        #region Méthodes publiques

        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            // Each string is a property path on CommandeSet; "Fournisseur.Nom" reaches through the
            // related supplier to its name.
            return new List<FixedCriterionDefinition>
            {
                new FixedCriterionDefinition("Fournisseur.Nom"),
                new FixedCriterionDefinition("Statut"),
                new FixedCriterionDefinition("Date"),
                new FixedCriterionDefinition("TotalMontant"),
                new FixedCriterionDefinition("Observation"),
            };
        }

        #endregion
    }
}
