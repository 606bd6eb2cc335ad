/*
 * Flat record of a partner pharmacy's name, first phone, overall balance and active flag, keyed by
 * an int Id.
 */
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Fournisseurs.Pharmacies;

public class PharmaciePartenaireJournalEntity : IPKable
{
    public int Id { get; set; }
    public string? Nom { get; set; }
    public string? Telephone1 { get; set; }
    public decimal SoldeGlobal { get; set; }
    public bool Actif { get; set; }
}
