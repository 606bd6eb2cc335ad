/*
 * Declares the fixed search criteria offered on the supplier-entry journal. Each criterion names a
 * property path on EntreeFournisseurSet and the operator it starts with. Text fields start with
 * Contains. The entry date appears twice, once with >= and once with <=, so the two together bound
 * a date range. The remaining paths reach through the supplier or through the entry lines.
 */
using DalvoNo.Core.Searching;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

/// <summary>
/// The generic argument ties every property path below to EntreeFournisseurSet as the root of the
/// search.
/// </summary>
public class EntreeFournisseurFixedCriterionDefinitionFactory : FixedCriterionDefinitionsFactory<EntreeFournisseurSet>
{
    /// <summary>
    /// Builds a new list on each call, so callers can change their copy without touching later
    /// results.
    /// </summary>
    public override List<FixedCriterionDefinition> GetFixedCriterionDefinitions()
    {
        // Paths are dotted chains built with nameof, so renaming a model property keeps each
        // segment in step. The LigneEntrees paths match an entry through any of its lines
        // (barcode, product commercial name, lot).
        return
        [
            new(nameof(EntreeFournisseurSet.Numero))
            {
                // Contains lets a partial number match, for example a few digits typed from a
                // longer entry number.
                InitialOperator = SearchOperator.Contains
            },
            new($"{nameof(EntreeFournisseurSet.Fournisseur)}.{nameof(FournisseurSet.Nom)}")
            {
                InitialOperator = SearchOperator.Contains
            },
            new(nameof(EntreeFournisseurSet.DateEntree))
            {
                InitialOperator = SearchOperator.GreaterThanOrEqual
            },
            new(nameof(EntreeFournisseurSet.DateEntree))
            {
                InitialOperator = SearchOperator.LessThanOrEqual
            },
            new($"{nameof(EntreeFournisseurSet.LigneEntrees)}.{nameof(LigneEntreeSet.CodeBarre)}")
            {
                InitialOperator = SearchOperator.Contains
            },
            new($"{nameof(EntreeFournisseurSet.LigneEntrees)}.{nameof(LigneEntreeSet.Produit)}.{nameof(ProduitSet.NomCommercial)}")
            {
                InitialOperator = SearchOperator.Contains
            },
            new($"{nameof(EntreeFournisseurSet.LigneEntrees)}.{nameof(LigneEntreeSet.Lot)}")
            {
                InitialOperator = SearchOperator.Contains
            }
        ];
    }
}
