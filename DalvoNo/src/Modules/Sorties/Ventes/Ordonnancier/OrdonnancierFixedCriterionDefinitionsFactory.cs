/*
 * Supplies the fixed search criteria for sales in this journal: two Date criteria that together
 * form an inclusive date range, prefix matches on client surname and first name, and an exact
 * match on the lines' journal order number.
 */
using System.Collections.Generic;
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

public class OrdonnancierFixedCriterionDefinitionsFactory
    : FixedCriterionDefinitionsFactory<SortieVenteSetBase>
{
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions() =>
    [
        new("Date") { InitialOperator = SearchOperator.GreaterThanOrEqual },
        new("Date") { InitialOperator = SearchOperator.LessThanOrEqual    },
        new("ClientSet.Nom")    { InitialOperator = SearchOperator.StartsWith },
        new("ClientSet.Prenom") { InitialOperator = SearchOperator.StartsWith },
        new("LigneSortieSets.NumeroOrdreOrdonnancier") { InitialOperator = SearchOperator.Equals },
    ];
}
