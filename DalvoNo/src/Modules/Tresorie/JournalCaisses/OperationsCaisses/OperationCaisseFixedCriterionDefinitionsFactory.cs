/*
 * Supplies the fixed search criteria for cash operation records: a date window, then text filters
 * on client name, first name, employee name, and the product trade name or barcode reached through
 * the linked exit lines.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;

/// <summary>
/// Each call builds a new list, so callers never share criterion instances; the dotted paths are
/// plain strings, so unlike the nameof-based Date entries a property rename will not update them.
/// </summary>
public class OperationCaisseFixedCriterionDefinitionsFactory : FixedCriterionDefinitionsFactory<OperationCaisseSet>
{
    /// <summary>
    /// Two Date criteria give a half-open range: from the start date inclusive up to the end date
    /// exclusive.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
        => new()
        {
            new(nameof(OperationCaisseSet.Date))             { InitialOperator = SearchOperator.GreaterThanOrEqual },
            new(nameof(OperationCaisseSet.Date))             { InitialOperator = SearchOperator.LessThan },
            new("ClientSet.Nom")                  { InitialOperator = SearchOperator.Contains },
            new("ClientSet.Prenom")               { InitialOperator = SearchOperator.Contains },
            new("EmployeSet.Nom")                 { InitialOperator = SearchOperator.Contains },
            new("Sortie.LigneSortieSets.LigneEntreesSet.Produit.NomCommercial")  { InitialOperator = SearchOperator.StartsWith },
            new("Sortie.LigneSortieSets.LigneEntreesSet.CodeBarre")              { InitialOperator = SearchOperator.StartsWith },
        };
}
