using System;

namespace DalvoNo.Models;

/// <summary>
/// Ligne d'un digest Telegram en attente d'envoi.
/// </summary>
public class NotificationTelegramDigestSet
{
    /// <summary>
    /// One row per digest line; lines for the same chat are sent together later.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Type du digest, pour le diagnostic.
    /// </summary>
    public string Type { get; set; } = null!;

    /// <summary>
    /// Recipient chat id, kept as text as Telegram returns it.
    /// </summary>
    public string ChatIdCible { get; set; } = null!;

    public string Ligne { get; set; } = null!;

    public DateTime CreeLe { get; set; } = DateTime.Now;

    /// <summary>
    /// Null while the line is pending; set once it has gone out in a digest.
    /// </summary>
    public DateTime? EnvoyeLe { get; set; }
}
