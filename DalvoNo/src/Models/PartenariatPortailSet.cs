using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoNo.Models;

/// <summary>
/// A partnership with another pharmacy, as registered on the portal.
/// </summary>
public class PartenariatPortailSet
{
    public Guid Id { get; set; }
    public Guid HebergePharmacieId { get; set; }
    public Guid PartenairePharmacieId { get; set; }
    public string? PartenaireNom { get; set; }
    public string? PartenaireAdresse { get; set; }
    public string? PartenaireTelephone { get; set; }
    public string? PartenaireCodeSelvaZo { get; set; }
    public bool EstDemandeur { get; set; }
    public StatutPartenariatPortail DemandeStatut { get; set; }
    public string? Statut { get; set; }

    /// <summary>Not stored: a local partner pharmacy is already linked to this partnership.</summary>
    [NotMapped]
    public bool EstDejaLie { get; set; }

    /// <summary>Not stored: a local partner pharmacy matches it and may be linked.</summary>
    [NotMapped]
    public bool EstApparie { get; set; }
}
