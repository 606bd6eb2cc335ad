using DalvoNo.Models;
using System.Collections.Generic;
using System.Linq;

namespace DalvoNo.Modules.CHIFA.Importation;

/// <summary>
/// Helpers de filtrage et de calcul des lignes CHIFA d'une vente
/// (lignes remboursées / non remboursées).
/// </summary>
public static class ImportationChifaNonRembourse
{
    /// <summary>
    /// Renvoie les lignes remboursées.
    /// </summary>
    public static IEnumerable<LigneSortieChifaSet> Facturees(
        IEnumerable<LigneSortieChifaSet> lignes)
    {
        // A null list gives an empty sequence rather than throwing.
        return (lignes ?? Enumerable.Empty<LigneSortieChifaSet>()).Where(l => l.IsRembourse);
    }

    /// <summary>
    /// Renvoie les lignes non remboursées.
    /// </summary>
    public static IEnumerable<LigneSortieChifaSet> NonFacturees(
        IEnumerable<LigneSortieChifaSet> lignes)
    {
        return (lignes ?? Enumerable.Empty<LigneSortieChifaSet>()).Where(l => !l.IsRembourse);
    }

    /// <summary>
    /// Total des lignes non remboursées.
    /// </summary>
    public static decimal Total(IEnumerable<LigneSortieChifaSet> lignes)
    {
        // Only non-reimbursed lines are counted; an empty or null list totals 0.
        return NonFacturees(lignes).Sum(l => l.TotalVente);
    }

    /// <summary>
    /// Renvoie les lignes non remboursées de la vente donnée.
    /// </summary>
    public static IEnumerable<LigneSortieChifaSet> AReprendreDeLInstance(
        SortieVenteChifaSet instance)
    {
        // A missing sale or line collection gives an empty result.
        if (instance?.LigneSortieSets != null)
        {
            // OfType skips lines of other types, and ToList takes a snapshot so later changes to
            // the sale do not alter the result.
            return NonFacturees(instance.LigneSortieSets.OfType<LigneSortieChifaSet>()).ToList();
        }

        return Enumerable.Empty<LigneSortieChifaSet>();
    }
}
