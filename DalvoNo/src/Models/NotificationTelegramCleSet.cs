using System;

namespace DalvoNo.Models;

/// <summary>
/// Clé d'idempotence Telegram. Une clé existante suffit à marquer
/// l'occurrence comme déjà traitée.
/// </summary>
public class NotificationTelegramCleSet
{
    /// <summary>
    /// The key string itself identifies the occurrence, so inserting the same key twice is the
    /// signal that it was already handled.
    /// </summary>
    public string Cle { get; set; } = null!;

    /// <summary>
    /// Filled from local time when the object is built, not when the row is saved.
    /// </summary>
    public DateTime CreeLe { get; set; } = DateTime.Now;
}
