using System;

namespace DalvoNo.Models;

/// <summary>
/// Réglage de l'alerte « Marge sousdimensionnée » sur les entrées.
/// </summary>
public class AlerteMargeEntreeSet
{
    /// <summary>Id de la ligne de réglage unique (singleton logique).</summary>
    public const int IdUnique = 1;

    /// <summary>
    /// Single settings row; every instance defaults to this id.
    /// </summary>
    public int Id { get; set; } = IdUnique;

    /// <summary>
    /// Off by default; Telegram is its only channel.
    /// </summary>
    public bool Actif { get; set; } = false;

    public bool ParTelegram { get; set; } = true;
    
    public DateTime ModifieLe { get; set; } = DateTime.Now;
}
