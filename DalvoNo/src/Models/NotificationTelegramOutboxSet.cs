using System;

namespace DalvoNo.Models;

/// <summary>
/// Message Telegram optionnel en attente d'envoi. L'envoi est asynchrone, borné par la
/// limite Telegram (Retry-After), et n'affecte jamais un document métier.
/// </summary>
public class NotificationTelegramOutboxSet
{
    /// <summary>
    /// Outbox row; a long message may span several rows linked through PremierMorceauId.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Destinataire Telegram figé au moment de la création.
    /// </summary>
    public string ChatIdCible { get; set; } = null!;

    public string Texte { get; set; } = null!;

    /// <summary>
    /// Test messages go through the same outbox but carry no business rule.
    /// </summary>
    public bool EstTest { get; set; }

    public DateTime CreeLe { get; set; } = DateTime.Now;

    /// <summary>
    /// Date min avant retentative (Retry-After). <c>null</c> = dispo maintenant.
    /// </summary>
    public DateTime? NePasEnvoyerAvant { get; set; }

    /// <summary>
    /// Null until an attempt completes; read together with Succes and Reponse.
    /// </summary>
    public DateTime? EnvoyeLe { get; set; }

    /// <summary>
    /// Null means not yet attempted; false keeps the row for diagnosis or another try.
    /// </summary>
    public bool? Succes { get; set; }

    public string? Reponse { get; set; }

    /// <summary>
    /// Counts attempts, including those delayed by Retry-After.
    /// </summary>
    public int Tentatives { get; set; }

    /// <summary>
    /// Type de règle ayant produit le message (ex. "StockCritique"). <c>null</c> pour les
    /// messages non métier (workflow, tests).
    /// </summary>
    public string? Regle { get; set; }

    /// <summary>
    /// Identifiant optionnel du premier morceau d'un message découpé.
    /// </summary>
    public int? PremierMorceauId { get; set; }
}
