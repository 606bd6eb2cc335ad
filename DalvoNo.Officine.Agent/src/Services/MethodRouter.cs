/*
 * Turns an incoming Agent request into an AgentResponse by finding the handler registered for its
 * method name, running it, and serialising any result as the JSON payload. Each outcome maps to a
 * status ("Ok", "Unsupported", "Denied", "Error") and a fixed error code, and every response
 * echoes the request's correlation id and the agent version. The exception clauses are tried in
 * order, so specific refusals are classified before the generic fallback.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using DalvoNo.Modules.Core;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Aiguille une requête du protocole Agent vers le handler de sa méthode. Un handler
/// inconnu, un refus de permission ou une erreur métier deviennent des réponses
/// structurées (statut + code fixe) — jamais d'exception remontée au portail.
/// </summary>
public class MethodRouter
{
    // Sérialiseur partagé avec le portail.
    private static readonly JsonSerializerOptions JsonOptions = WireJson.Options;

    /// <summary>Code d'erreur renvoyé quand la base Chifa est injoignable.</summary>
    public const string CodeChifaInjoignable = "chifa_injoignable";

    private readonly Dictionary<string, IAgentHandler> handlers;
    private readonly ILogger<MethodRouter> logger;

    public MethodRouter(IEnumerable<IAgentHandler> handlers, ILogger<MethodRouter> logger)
    {
        // ToDictionary throws if two handlers declare the same method name ignoring case, so
        // duplicate registrations fail at construction; lookups then treat "ChifaX" and "chifax"
        // alike.
        this.handlers = handlers.ToDictionary(h => h.Methode, StringComparer.OrdinalIgnoreCase);
        this.logger = logger;
    }

    /// <summary>
    /// Every response reuses the request's correlation id so the caller can pair it with its
    /// request; the error code and payload default to null.
    /// </summary>
    private static AgentResponse Reponse(AgentRequest requete, string statut, string? codeErreur = null,
                                         string? payloadJson = null) => new(
            requete.CorrelationId, statut, codeErreur, payloadJson, AgentVersion.Actuelle);

    /// <summary>
    /// Vrai pour les méthodes Chifa (nom commençant par « chifa »).
    /// </summary>
    private static bool EstChifa(string methode) =>
        methode.StartsWith("chifa", StringComparison.OrdinalIgnoreCase);

    public async Task<AgentResponse> RouterAsync(AgentRequest requete, CancellationToken ct)
    {
        string? motif = null;

        // The schema version is checked before the handler lookup, so SchemaVersion 2 yields
        // Unsupported/schema_trop_recent even for a known method.
        if (requete.SchemaVersion > 1)
            return Reponse(requete, "Unsupported", "schema_trop_recent");

        if (!handlers.TryGetValue(requete.Method, out var handler))
        {
            logger.LogWarning("Méthode inconnue relayée: {Method}.", requete.Method);
            return Reponse(requete, "Unsupported", "methode_inconnue");
        }

        try
        {
            var resultat = await handler.ExecuterAsync(requete, ct);
            // A null result gives an Ok response with no payload rather than the JSON text "null".
            var payload = resultat is null ? null : JsonSerializer.Serialize(resultat, JsonOptions);
            return Reponse(requete, "Ok", payloadJson: payload);
        }
        catch (AgentPermissionException ex)
        {
            // Permission refusals pass on the exception's own code and are not logged.
            return Reponse(requete, "Denied", ex.CodeErreur);
        }
        catch (ErreurMetierException ex)
        {
            logger.LogInformation("Méthode {Method} refusée: {Code}.", requete.Method, ex.CodeErreur);
            return Reponse(requete, "Error", ex.CodeErreur);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Arrêt du service en cours de requête — pas une panne officine.
            return Reponse(requete, "Error", "agent_arret");
        }
        catch (Exception ex) when (RefusServeur.EstEntreeCloturee(ex, out motif))
        {
            // An OperationCanceledException not caused by ct skips the cancellation clause and
            // reaches these filters, ending as erreur_officine unless one of them matches it.
            logger.LogInformation("Méthode {Method} refusée : entrée clôturée.", requete.Method);
            return Reponse(requete, "Error", "entree_cloturee");
        }
        catch (Exception ex) when (RefusServeur.EstVenteBloquee(ex, out motif))
        {
            logger.LogInformation("Méthode {Method} refusée : vente bloquée.", requete.Method);
            return Reponse(requete, "Error", "vente_bloquee");
        }
        catch (Exception ex) when (RefusServeur.EstFactureEnDouble(ex, out motif))
        {
            logger.LogInformation("Méthode {Method} refusée : facture en double.", requete.Method);
            return Reponse(requete, "Error", "facture_en_double");
        }
        catch (Exception ex) when (EstChifa(requete.Method) && DiagnosticConnexion.EstConnexionImpossible(ex))
        {
            // Only methods whose name starts with "chifa" get this code; a connection failure in
            // any other method falls through to erreur_officine.
            logger.LogWarning(ex, "Base CHIFA injoignable pour {Method}.", requete.Method);
            return Reponse(requete, "Error", CodeChifaInjoignable);
        }
        catch (Exception ex)
        {
            // The full exception is logged with the correlation id, while the response carries
            // only the fixed code.
            logger.LogError(ex, "Échec de la méthode {Method} (corrélation {CorrelationId}).",
                requete.Method, requete.CorrelationId);
            return Reponse(requete, "Error", "erreur_officine");
        }
    }
}
