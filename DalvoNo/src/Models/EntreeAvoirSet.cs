namespace DalvoNo.Models;

/// <summary>
/// A credit note from a supplier. Its own columns carry the Avoir_ prefix in the shared entries
/// table (see OnModelCreating).
/// </summary>
public class EntreeAvoirSet : EntreeSet
{
    private Guid fournisseurId;
    public Guid FournisseurId { get => fournisseurId; set => SetProperty(ref fournisseurId, value); }

    private FournisseurSet fournisseur;
    public virtual FournisseurSet Fournisseur { get => fournisseur; set => SetProperty(ref fournisseur, value); }

    private string? numero;
    public string? Numero { get => numero; set => SetProperty(ref numero, value); }

    private DateTime? echeance;
    public DateTime? Echeance { get => echeance; set => SetProperty(ref echeance, value); }

    private decimal totalNetFacture;
    public decimal TotalNetFacture { get => totalNetFacture; set => SetProperty(ref totalNetFacture, value); }
}
