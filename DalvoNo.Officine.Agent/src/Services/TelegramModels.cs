namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Delivery state of a first chunk, from not found to delivered or failed.
/// </summary>
public enum EtatPremierMorceau { Introuvable, EnAttente, Livre, Echoue }

/// <summary>Mode d'envoi Telegram actif au moment du message.</summary>
public enum ModeEnvoiTelegram { ConfigAbsente, BotPropre, Portail }

/// <summary>
/// Refuse and Injoignable are kept apart, so a refusal can be told apart from a platform that could
/// not be reached.
/// </summary>
public enum ResultatEnvoiTelegram { Livre, Refuse, Injoignable }

/// <summary>Verdict du portail pour une demande de message Telegram.</summary>
public enum VerdictQuotaTelegram
{
    /// <summary>Le message peut partir.</summary>
    Autorise,
    /// <summary>Quota Telegram de la période épuisé.</summary>
    QuotaEpuise,
    /// <summary>La formule n'inclut pas Telegram.</summary>
    FormuleInsuffisante,
    /// <summary>Portail injoignable.</summary>
    PortailInjoignable,
}

/// <summary>Consigne du routeur de quotas Telegram.</summary>
public enum DecisionQuotaTelegram
{
    /// <summary>
    /// Send the message and count it against the quota.
    /// </summary>
    Decompter,
    /// <summary>
    /// Send without using up quota.
    /// </summary>
    EnvoyerSansDecompte,
    /// <summary>
    /// Hold the message; do not send it yet.
    /// </summary>
    Attendre,
    /// <summary>
    /// Drop the message without sending it.
    /// </summary>
    Abandonner,
}
