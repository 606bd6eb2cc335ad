using System;

namespace DalvoNo.Models;

/// <summary>
/// Cible d'une règle de notification : un employé ou un groupe.
/// </summary>
public class NotificationRegleCibleSet
{
    /// <summary>
    /// Primary key of the target row; a rule may hold several targets.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Foreign key to the owning rule; the navigation below is declared non-null, so a target never
    /// exists without its rule.
    /// </summary>
    public int NotificationRegleSetId { get; set; }

    public NotificationRegleSet NotificationRegleSet { get; set; } = null!;

    /// <summary>
    /// Should agree with the prefix of CleCible, "emp:" for an employee and "grp:" for a group.
    /// </summary>
    public TypeCibleNotification TypeCible { get; set; }

    /// <summary>
    /// Cle cible : "emp:{EmployeId}" ou "grp:{GroupeId}".
    /// </summary>
    public string CleCible { get; set; } = null!;

    /// <summary>
    /// Libellé figé à la création — affichage uniquement.
    /// </summary>
    public string Libelle { get; set; } = null!;

    /// <summary>
    /// Date d'ajout de la cible.
    /// </summary>
    public DateTime? AjouteLe { get; set; }

    /// <summary>
    /// Motif propre à cette cible.
    /// </summary>
    public string? Motif { get; set; }
}
