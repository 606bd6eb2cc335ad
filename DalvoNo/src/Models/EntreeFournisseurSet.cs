using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

/// <summary>
/// A delivery from a supplier (invoice or delivery note), one row of the shared entries table.
/// </summary>
public class EntreeFournisseurSet : EntreeSet
{
    private Guid fournisseurId;
    public Guid FournisseurId { get => fournisseurId; set => SetProperty(ref fournisseurId, value); }

    private FournisseurSet fournisseur;
    public virtual FournisseurSet Fournisseur { get => fournisseur; set => SetProperty(ref fournisseur, value); }

    private string? numero;
    /// <summary>Number of the supplier's document.</summary>
    public string? Numero { get => numero; set => SetProperty(ref numero, value); }

    private DateTime? echeance;
    /// <summary>Payment due date.</summary>
    public DateTime? Echeance { get => echeance; set => SetProperty(ref echeance, value); }

    private decimal totalNetFacture;
    /// <summary>Net total as printed on the supplier's invoice.</summary>
    public decimal TotalNetFacture { get => totalNetFacture; set => SetProperty(ref totalNetFacture, value); }

    private bool isRemiseFinanciere;
    /// <summary>A financial discount document rather than a delivery of goods.</summary>
    public bool IsRemiseFinanciere { get => isRemiseFinanciere; set => SetProperty(ref isRemiseFinanciere, value); }

    private string? reclamation;
    public string? Reclamation { get => reclamation; set => SetProperty(ref reclamation, value); }

    private decimal? qteReclamation;
    public decimal? QteReclamation { get => qteReclamation; set => SetProperty(ref qteReclamation, value); }

    private bool isReclamationRegle;
    public bool IsReclamationRegle { get => isReclamationRegle; set => SetProperty(ref isReclamationRegle, value); }

    private bool hasAnyReclamation;
    /// <summary>Not stored: set by the journal when the entry or one of its lines has a claim.</summary>
    [NotMapped]
    public bool HasAnyReclamation { get => hasAnyReclamation; set => SetProperty(ref hasAnyReclamation, value); }

    private string? nomFournisseur;
    /// <summary>Not stored: supplier name as read on an imported invoice.</summary>
    [NotMapped]
    public string? NomFournisseur { get => nomFournisseur ?? fournisseur?.Nom; set => SetProperty(ref nomFournisseur, value); }

    private bool isSelected;
    /// <summary>Not stored: ticked in the journal to change the due date of several invoices.</summary>
    [NotMapped]
    public bool IsSelected { get => isSelected; set => SetProperty(ref isSelected, value); }
}
