namespace DalvoNo.Models;

/// <summary>
/// Outbox des événements à notifier par push.
/// </summary>
public class NotificationPushOutboxSet
{
    public int Id { get; set; }
    /// <summary>Catégorie métier de l'événement.</summary>
    public string TypeEvenement { get; set; }
    /// <summary>Clé de dédoublonnage.</summary>
    public string CleUnicite { get; set; }
    /// <summary>Données de l'événement sérialisées en JSON.</summary>
    public string DonneesJson { get; set; }
    /// <summary>
    /// EnvoyeLe and Succes stay null until an attempt has been made. Tentatives counts the
    /// attempts.
    /// </summary>
    public DateTime CreeLe { get; set; }
    public DateTime? EnvoyeLe { get; set; }
    public bool? Succes { get; set; }
    public string? Reponse { get; set; }
    public int Tentatives { get; set; }
}
