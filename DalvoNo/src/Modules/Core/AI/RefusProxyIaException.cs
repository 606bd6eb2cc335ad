/*
 * Turns a refusal from the AI proxy into an HttpRequestException that carries the HTTP status, a
 * machine-readable reason and a user-facing French message. Depuis reads the reason and message
 * from a JSON body when one is present. When the body gives no message, MessageParDefaut supplies
 * text chosen from the reason, or from the status if the reason is not recognised.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace DalvoNo.Modules.Core.AI;

public sealed class RefusProxyIaException : HttpRequestException
{
    public RefusProxyIaException(int statut, string raison, string message) : base(message)
    {
        Statut = statut;
        Raison = raison;
    }

    public int Statut { get; }

    public string Raison { get; }

    /// <summary>
    /// Never throws on a bad body. An empty, whitespace, non-object or malformed JSON body just
    /// leaves the reason and message null. The reason prefers a raison property and falls back to
    /// code.
    /// </summary>
    public static RefusProxyIaException Depuis(int statut, string corps)
    {
        string raison = null;
        string message = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(corps))
            {
                using var document = JsonDocument.Parse(corps);
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    raison = Lire(document.RootElement, "raison") ?? Lire(document.RootElement, "code");
                    message = Lire(document.RootElement, "message");
                }
            }
        }
        catch (JsonException)
        {
        }

        // An empty message counts as absent, so a body such as {"message":""} still gets the
        // default text.
        return new RefusProxyIaException(statut, raison,
            !string.IsNullOrEmpty(message) ? message : MessageParDefaut(statut, raison));
    }

    /// <summary>
    /// Matches the name case-insensitively and returns the first matching property whose value is a
    /// JSON string. A numeric code, for example, is skipped and yields null.
    /// </summary>
    private static string Lire(JsonElement objet, string nom)
    {
        foreach (var propriete in objet.EnumerateObject())
        {
            if (propriete.Name.Equals(nom, StringComparison.OrdinalIgnoreCase)
                && propriete.Value.ValueKind == JsonValueKind.String)
            {
                return propriete.Value.GetString();
            }
        }
        return null;
    }

    /// <summary>
    /// A known reason takes precedence over the status. Otherwise any 5xx status gives a generic
    /// retry message, 402, 403 and 429 each get their own text, and any other status, e.g. 404,
    /// gives a refusal message quoting the code.
    /// </summary>
    internal static string MessageParDefaut(int statut, string raison)
    {
        switch (raison)
        {
            case "quota_epuise":
                return "Le quota de saisie automatique du mois est atteint. Il revient le 1er du mois ; des crédits supplémentaires s'achètent auprès de SoldaVo. La saisie à la main reste possible.";
            case "plan_insuffisant":
                return "La saisie automatique par IA n'est pas comprise dans les services de cette officine. Contactez SoldaVo pour la souscrire.";
            case "paiement_requis":
                return "La validité de cette officine est échue : la saisie automatique est suspendue jusqu'au renouvellement.";
            case "plafond_mensuel":
                return "La limite mensuelle de requêtes IA de cette officine est atteinte — contactez SoldaVo.";
            case "trop_de_requetes":
                return "Le service d'IA est très sollicité : réessayez dans un instant.";
            case "poste_hors_quota":
                return "Ce poste n'occupe pas de place de licence : la saisie automatique y est indisponible.";
            case "poste_suspendu":
            case "poste_inactif":
                return "Ce poste n'est pas actif sur le portail : la saisie automatique y est indisponible.";
            case "token_invalide":
            case "portee_insuffisante":
                return "Ce poste doit être réactivé avec le compte du pharmacien pour utiliser l'IA.";
        }

        if (statut >= 500)
        {
            return "Le service d'IA a rencontré une erreur. Réessayez dans un instant.";
        }

        return statut switch
        {
            402 => "La saisie automatique est indisponible pour cette officine (paiement ou quota).",
            403 => "La saisie automatique n'est pas autorisée pour ce poste.",
            429 => "Le service d'IA est très sollicité : réessayez dans un instant.",
            _ => $"Le service d'IA a refusé la demande (code {statut})."
        };
    }
}
