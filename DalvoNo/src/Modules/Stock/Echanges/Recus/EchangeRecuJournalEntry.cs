using System;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Stock.Echanges.Recus;

/// <summary>
/// Journal row for a received exchange; it carries no lines, so the full record has to be loaded
/// before it is shown.
/// </summary>
public class EchangeRecuJournalEntry : IPKable
{
    public int Id { get; set; }
    public DateTime DateEntree { get; set; }
    public string? Employe { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? ModifieParAffichage { get; set; }
    public DateTime? LastModifiedAt { get; set; }
    public string? NomPharmaciePartenaire { get; set; }
    /// <summary>
    /// Somme signée des lignes : positive = un produit reçu (entrée physique),
    /// négative = un produit repris (sortie physique), nulle = pharmacie soldée.
    /// </summary>
    public decimal TotalNet { get; set; }
}
