/*
 * Flat row for the supplier-entry journal: date, number, supplier name, the two net totals and the
 * entry type. It implements IPKable<int> through Id.
 */
using DalvoNo.Models;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

/// <summary>
/// Projection du journal des entrées fournisseurs.
/// </summary>
public class EntreeFournisseurJournalEntry : IPKable<int>
{
    public int Id { get; set; }

    public DateTime DateEntree { get; set; }

    public string? Numero { get; set; }

    public string? NomFournisseur { get; set; }

    public decimal TotalNet { get; set; }

    public decimal TotalNetFacture { get; set; }

    public TypeEntree TypeEntree { get; set; }
}
