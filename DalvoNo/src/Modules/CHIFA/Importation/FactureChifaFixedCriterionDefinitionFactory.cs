/*
 * Supplies the fixed search criteria offered for Facture. Each criterion names a property path,
 * and some also set the operator the criterion starts with.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Modules.CHIFA.Models;
using System.Collections.Generic;

namespace DalvoNo.Modules.CHIFA.Importation;

/// <summary>
/// Ordre des critères fixes : N° assuré → Facture → Bénéficiaire → Produit.
/// </summary>
public class FactureChifaFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<Facture>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // DateFact is listed twice so the two entries can frame a date range, one starting at
        // greater-than-or-equal and the other at less-than-or-equal. Dotted paths reach through
        // navigations, such as from the invoice to its detail lines' medicament name. Text
        // criteria start with Contains or StartsWith.
        return new List<FixedCriterionDefinition>
        {
            // N° assuré
            new FixedCriterionDefinition("NumAssure"),
            // Facture : date puis N° facture
            new FixedCriterionDefinition("DateFact") { InitialOperator = SearchOperator.GreaterThanOrEqual },
            new FixedCriterionDefinition("DateFact") { InitialOperator = SearchOperator.LessThanOrEqual },
            new FixedCriterionDefinition("NumFact"),
            // Bénéficiaire
            new FixedCriterionDefinition("Beneficiaire.Nom") { InitialOperator = SearchOperator.Contains },
            new FixedCriterionDefinition("Beneficiaire.Prenom") { InitialOperator = SearchOperator.Contains },
            // Produit
            new FixedCriterionDefinition("DetailFacts.MedicamentNavigation.NomCom") { InitialOperator = SearchOperator.StartsWith }
        };
    }
}
