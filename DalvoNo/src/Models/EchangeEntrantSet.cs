namespace DalvoNo.Models;

/// <summary>
/// A transfer received from a partner pharmacy through the portal; its id is the sender's.
/// </summary>
public class EchangeEntrantSet
{
    public Guid Id { get; set; }
    public Guid ExpediteurPharmacieId { get; set; }
    public string? ExpediteurNom { get; set; }
    public string? Reference { get; set; }
    public DateTime DateDocument { get; set; }
    /// <summary>The transferred lines, as JSON.</summary>
    public string? LignesJson { get; set; }
    public int NbLignes { get; set; }
    public decimal TotalNet { get; set; }
    public DateTime RecuLe { get; set; } = DateTime.Now;
    public StatutEchangeEntrant Statut { get; set; }
    public StatutEchangeEntrant StatutLocal { get; set; }
    public int? EntreeSetId { get; set; }
    public string? MotifRefus { get; set; }
    public DateTime? EcheanceAck { get; set; }
}
