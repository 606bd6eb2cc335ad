using System;

namespace DalvoNo.Models;

/// <summary>
/// Réglage de l'alerte des avis de contrôle médical.
/// </summary>
public class AlerteAvisControleMedicalSet
{
    /// <summary>
    /// Single settings row; every instance defaults to this id.
    /// </summary>
    public const int IdUnique = 1;

    public int Id { get; set; } = IdUnique;

    /// <summary>
    /// Off by default; when enabled, the default channel is Telegram only.
    /// </summary>
    public bool Actif { get; set; } = false;

    public bool ParTelegram { get; set; } = true;

    public bool ParPush { get; set; } = false;

    public DateTime ModifieLe { get; set; } = DateTime.Now;
}
