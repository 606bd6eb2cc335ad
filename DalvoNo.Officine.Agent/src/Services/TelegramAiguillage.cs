using System.Text.Json;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>Reponse du portail a une demande d'envoi Telegram.</summary>
public readonly record struct EnvoiPortailTelegram(ResultatEnvoiTelegram Resultat, string Reponse, bool RefusParTelegram);

/// <summary>Comment un morceau Telegram est emis : bot propre de l'officine, ou le bot du portail (serveur).</summary>
public static class TelegramAiguillage
{
    /// <summary>
    /// Telegram's limit on one message; Valider refuses longer text instead of cutting it.
    /// </summary>
    public const int TexteMax = 4096;
    public const int ChatIdMax = 64;
    public const string CheminEnvoyer = "/api/agent/v1/telegram/envoyer";

    /// <summary>Choisit le mode d'emission : le bot propre s'il a un jeton, sinon le portail si sa config
    /// a ete recue.</summary>
    public static ModeEnvoiTelegram Choisir(bool configRecue, string jetonBot)
    {
        // A bot token wins even when the portal config was received; whitespace-only counts as no
        // token.
        if (!string.IsNullOrWhiteSpace(jetonBot)) return ModeEnvoiTelegram.BotPropre;
        return configRecue ? ModeEnvoiTelegram.Portail : ModeEnvoiTelegram.ConfigAbsente;
    }

    /// <summary>Une lecture de parametres ratee ne vaut pas "chat absent" : l'envoi reste a retenter.</summary>
    public static ResultatEnvoiTelegram SansChat(bool parametresLus)
        => parametresLus ? ResultatEnvoiTelegram.Refuse : ResultatEnvoiTelegram.Injoignable;

    /// <summary>Quota seulement sur le 1er morceau d'un message decoupe. Test = aucun decompte.</summary>
    public static DecisionQuotaTelegram DeciderQuota(bool estTest, EtatPremierMorceau? premier) => premier switch
    {
        EtatPremierMorceau.EnAttente => DecisionQuotaTelegram.Attendre,
        EtatPremierMorceau.Echoue => DecisionQuotaTelegram.Abandonner,
        EtatPremierMorceau.Livre => DecisionQuotaTelegram.EnvoyerSansDecompte,
        _ => estTest ? DecisionQuotaTelegram.EnvoyerSansDecompte : DecisionQuotaTelegram.Decompter,
    };

    /// <summary>Etat du premier morceau d'un message decoupe, d'apres sa ligne en sortie.</summary>
    public static EtatPremierMorceau EtatDuPremier(bool trouve, DateTime? envoyeLe, bool? succes)
    {
        // No line found for the first piece gives Introuvable, which DeciderQuota treats like a
        // plain message and counts normally.
        if (!trouve) return EtatPremierMorceau.Introuvable;
        // No send date means the first piece is still queued, so the later pieces wait rather than
        // being counted again.
        if (!envoyeLe.HasValue) return EtatPremierMorceau.EnAttente;
        return succes == true ? EtatPremierMorceau.Livre : EtatPremierMorceau.Echoue;
    }

    /// <summary>Traduit la reponse du portail.</summary>
    /// <param name="codeHttp">200 a 299 = reponse lue ; 404 = portail sans /telegram/envoyer ; 400 = refus ;
    /// 401 = agent non authentifie ; autre = indisponible passager.</param>
    /// <param name="corps">Corps JSON de la reponse (peut etre vide).</param>
    public static EnvoiPortailTelegram InterpreterReponse(int codeHttp, string? corps)
    {
        // Any 2xx is decided by the body alone; an empty or unreadable body falls to "unexpected
        // reply" and the send is deferred.
        if (codeHttp is >= 200 and < 300)
            return InterpreterCorps(corps);

        // "message" is tried before "detail"; only the 400 text uses it.
        var detail = LireChaine(corps, "message") ?? LireChaine(corps, "detail");
        return codeHttp switch
        {
            400 => new(ResultatEnvoiTelegram.Refuse, "Requête refusée par le portail (400)" + (detail is null ? "." : " : " + detail), false),
            404 => new(ResultatEnvoiTelegram.Injoignable, "Le portail ne propose pas encore l'envoi Telegram (mise à jour en attente) — envoi différé.", false),
            401 => new(ResultatEnvoiTelegram.Injoignable, "Authentification de l'agent refusée par le portail — envoi différé.", false),
            _ => new(ResultatEnvoiTelegram.Injoignable, $"Portail indisponible ({codeHttp}) — envoi différé.", false),
        };
    }

    /// <summary>
    /// Only "refusdefinitif" sets RefusParTelegram; quota and plan refusals are final for this send
    /// but do not come from Telegram.
    /// </summary>
    private static EnvoiPortailTelegram InterpreterCorps(string? corps)
    {
        var resultat = LireChaine(corps, "resultat");
        var detail = LireChaine(corps, "detail");
        var nomChat = LireChaine(corps, "nomChat");

        // Matching ignores case and surrounding spaces; an unknown or missing "resultat" is
        // deferred, never refused.
        return resultat?.Trim().ToLowerInvariant() switch
        {
            "livre" => new(ResultatEnvoiTelegram.Livre, nomChat?.Trim() ?? string.Empty, false),
            "refusdefinitif" => new(ResultatEnvoiTelegram.Refuse, detail ?? "Refus de Telegram.", true),
            "planinsuffisant" => new(ResultatEnvoiTelegram.Refuse, detail
                ?? "Cette alerte n'est pas incluse dans la formule de l'officine.", false),
            "quotaepuise" => new(ResultatEnvoiTelegram.Refuse, detail
                ?? "Quota mensuel d'alertes Telegram atteint — formule de l'officine.", false),
            "transitoire" => new(ResultatEnvoiTelegram.Injoignable, detail
                ?? $"Telegram momentanément injoignable depuis le portail — envoi différé.", false),
            _ => new(ResultatEnvoiTelegram.Injoignable, "Réponse inattendue du portail — envoi différé.", false),
        };
    }

    /// <summary>Description Telegram caracterisant un chat injoignable. Comparaison insensible a la casse.</summary>
    public static bool EstChatInjoignable(string? description)
    {
        // Null or empty means nothing to match, so the chat is not judged unreachable.
        if (string.IsNullOrEmpty(description)) return false;
        var d = description.ToLowerInvariant();
        return d.Contains("chat not found")
            || d.Contains("can't initiate conversation")
            || d.Contains("bot was blocked");
    }

    /// <summary>Valide le couple AVANT d'appeler le portail.</summary>
    public static string? Valider(string? chatId, string? texte)
    {
        if (string.IsNullOrWhiteSpace(chatId)) return "Chat cible vide.";
        // Checked before the text, so an empty text with a bad chat reports the chat.
        if (chatId.Length > ChatIdMax) return $"Identifiant de chat invalide (plus de {ChatIdMax} caractères).";
        if (string.IsNullOrEmpty(texte)) return "Message vide.";
        if (texte.Length > TexteMax) return $"Message trop long pour Telegram ({texte.Length} > {TexteMax} caractères).";
        return null;
    }

    /// <summary>Lecture tolerante d'un champ texte ; corps vide, illisible, clef absente ou non texte = null.</summary>
    private static string? LireChaine(string? json, string nom)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Field names match ignoring case; the first match wins, and a non-string value gives
            // null.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var mb in doc.RootElement.EnumerateObject())
                if (string.Equals(mb.Name, nom, System.StringComparison.OrdinalIgnoreCase))
                    return mb.Value.ValueKind == JsonValueKind.String ? mb.Value.GetString() : null;
        }
        catch (JsonException) { /* corps illisible : champ absent */ }
        return null;
    }
}
