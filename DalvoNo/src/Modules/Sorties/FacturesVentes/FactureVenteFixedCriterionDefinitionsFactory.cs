/*
 * Supplies the fixed search criteria the journal's search panel starts with. Invoice number and
 * client name are matched by substring, and invoice date appears twice so a lower and an upper
 * bound can both be set.
 */
using System.Collections.Generic;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.FacturesVentes
{
    /// <summary>
    /// Filtres statiques du journal des factures de vente.
    /// </summary>
    public class FactureVenteFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<FactureVenteSet>
    {
        public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        {
            return new List<FixedCriterionDefinition>
            {
                new(nameof(FactureVenteSet.NumeroFacture)) { InitialOperator = SearchOperator.Contains },
                new(nameof(FactureVenteSet.NomClient)) { InitialOperator = SearchOperator.Contains },
                new(nameof(FactureVenteSet.DateFacture)) { InitialOperator = SearchOperator.GreaterThanOrEqual },
                new(nameof(FactureVenteSet.DateFacture)) { InitialOperator = SearchOperator.LessThanOrEqual }
            };
        }
    }
}
