/*
 * Declares the fixed search criteria of the received-exchanges journal, each bound to a property
 * path of EntreesEchangeRecuSet with a preset operator.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Query;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Echanges.Recus;

public class EchangesRecusFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<EntreesEchangeRecuSet>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // DateEntree appears twice, with >= and <=, so the two criteria together form a date
        // range. The three LigneEntrees paths match an entry when one of its lines has the given
        // barcode, product trade name or lot.
        return new List<FixedCriterionDefinition>
        {
            new FixedCriterionDefinition("PharmaciePartenaireSet.Nom") { InitialOperator = SearchOperator.Equals },

            new FixedCriterionDefinition("DateEntree") { InitialOperator = SearchOperator.GreaterThanOrEqual },

            new FixedCriterionDefinition("DateEntree") { InitialOperator = SearchOperator.LessThanOrEqual },

            new FixedCriterionDefinition("LigneEntrees.CodeBarre") { InitialOperator = SearchOperator.Equals },

            new FixedCriterionDefinition("LigneEntrees.Produit.NomCommercial") { InitialOperator = SearchOperator.Equals },

            new FixedCriterionDefinition("LigneEntrees.Lot") { InitialOperator = SearchOperator.Equals }
        };
    }
}
