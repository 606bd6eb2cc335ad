using System;

namespace DalvoNo.Models;

/// <summary>
/// Réglage de l'alerte « Mouvements d'entrée ».
/// </summary>
public class AlerteMouvementsEntreesSet
{
    /// <summary>Id de la ligne de réglage unique (singleton logique).</summary>
    public const int IdUnique = 1;

    public int Id { get; set; } = IdUnique;

    /// <summary>
    /// Off by default; Telegram is its only channel.
    /// </summary>
    public bool Actif { get; set; } = false;

    /// <summary>
    /// Types d'entrée surveillés.
    /// </summary>
    public string TypesSuivis { get; set; }

    public bool ParTelegram { get; set; } = true;

    public DateTime ModifieLe { get; set; } = DateTime.Now;
}
