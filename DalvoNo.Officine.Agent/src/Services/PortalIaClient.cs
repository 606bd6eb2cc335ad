/*
 * Forwards AI generation requests, image-batch downloads and quota reads from the agent to the
 * portal. Each call first gets an access token from the auth client, resolves a path against the
 * configured portal address and sends it through the named "portal-ia" HTTP client with a Bearer
 * header. Generation and image download turn a non-success status into an exception built by
 * TraduireEchec from the error body. Quota reading returns null when the agent is not enrolled,
 * when the status is not a success, or when the request fails.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>Proxy IA du portail : l'agent s'authentifie lui-même (sa propre identité), transmet le prompt tel
/// quel, puis restitue le texte généré. Le quota est décompté côté portail — l'agent ne voit jamais la clé
/// du fournisseur IA.</summary>
public class PortalIaClient(PortalAuthClient authClient, IHttpClientFactory httpFactory,
    Microsoft.Extensions.Options.IOptions<AgentOptions> options, ILogger<PortalIaClient> logger)
{
    /// <summary>
    /// The options are read once here, so PortalUrl must already be an absolute URI or building the
    /// request URI throws.
    /// </summary>
    private readonly AgentOptions options = options.Value;

    public async Task<string> GenererAsync(string prompt, string? imagesRef, bool jsonStrict, CancellationToken ct,
        IReadOnlyList<ImageScanDto>? images = null, string? operation = null)
    {
        // A null result means the agent has no enrolment, which becomes a business error with the
        // code agent_non_enrole instead of an unauthenticated call.
        var auth = await authClient.AuthentifierAsync(ct)
            ?? throw new ErreurMetierException("agent_non_enrole", "Cet agent n'est pas enrôlé auprès du portail — réinstallez-le depuis le poste.");
        var http = httpFactory.CreateClient("portal-ia");
        using var requete = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(options.PortalUrl), "/api/agent/v1/ia/generer"))
        {
            Content = JsonContent.Create(new AgentIaRequest(prompt, imagesRef, null, jsonStrict, operation, images), options: WireJson.Options),
        };
        requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        using var reponse = await http.SendAsync(requete, ct);
        // The body is read before the status check so the portal's error payload is still
        // available to TraduireEchec.
        var corps = await reponse.Content.ReadAsStringAsync(ct);
        if (!reponse.IsSuccessStatusCode)
        {
            throw TraduireEchec(reponse.StatusCode, corps);
        }
        // A "null" body or a missing Texte gives an empty string, but malformed JSON still throws.
        return JsonSerializer.Deserialize<AgentIaResponse>(corps, WireJson.Options)?.Texte ?? string.Empty;
    }

    /// <summary>Télécharge le lot d'images déposé sous <paramref name="imagesRef"/> et le restitue décodé.</summary>
    public async Task<IReadOnlyList<byte[]>> TelechargerImagesAsync(string imagesRef, CancellationToken ct)
    {
        var auth = await authClient.AuthentifierAsync(ct)
            ?? throw new ErreurMetierException("agent_non_enrole", "Cet agent n'est pas enrôlé auprès du portail — réinstallez-le depuis le poste.");
        var http = httpFactory.CreateClient("portal-ia");
        // imagesRef is placed into the path exactly as given, with no escaping here.
        using var requete = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(options.PortalUrl), $"/api/agent/v1/ia/images/{imagesRef}"));
        requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
        using var reponse = await http.SendAsync(requete, ct);
        if (!reponse.IsSuccessStatusCode)
        {
            throw TraduireEchec(reponse.StatusCode, await reponse.Content.ReadAsStringAsync(ct));
        }
        var lot = await reponse.Content.ReadFromJsonAsync<LotImagesDto>(WireJson.Options, ct);
        // Images keep the portal's order; a null batch gives an empty list, and invalid Base64
        // throws FormatException.
        return lot?.Images.Select(i => Convert.FromBase64String(i.Base64)).ToList() ?? [];
    }

    /// <summary>Lit le quota IA de l'officine auprès du portail. <c>null</c> si l'agent n'est pas enrôlé, si le
    /// portail répond en erreur ou en cas d'indisponibilité réseau.</summary>
    public async Task<QuotaIaDto?> LireQuotaAsync(CancellationToken ct)
    {
        try
        {
            var auth = await authClient.AuthentifierAsync(ct);
            // L'officine n'est pas rattachée au portail (pas d'agent enrôlé) : pas de quota à afficher.
            if (auth is null)
            {
                return null;
            }
            var http = httpFactory.CreateClient("portal-ia");
            using var requete = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(options.PortalUrl), "/api/agent/v1/ia/quota"));
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.AccessToken);
            using var reponse = await http.SendAsync(requete, ct);
            if (!reponse.IsSuccessStatusCode)
            {
                // Portail indisponible ou pas encore les routes IA : pas de barre plutôt qu'un mauvais chiffre.
                return null;
            }
            // This can also return null if the body is the JSON literal null.
            return await reponse.Content.ReadFromJsonAsync<QuotaIaDto>(WireJson.Options, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only these two network exception types are caught; a JSON error while reading the
            // quota still propagates.
            logger.LogDebug(ex, "Quota IA indisponible.");
            return null;
        }
    }

    /// <summary>
    /// The exception is returned rather than thrown so the caller's throw site stays in the trace.
    /// For 402 and 403, the portal's reason and message win when present; for example, a 402 with
    /// an unreadable body becomes quota_epuise. 429 and 410 use fixed texts, and any other status
    /// becomes an HttpRequestException carrying the numeric code.
    /// </summary>
    private Exception TraduireEchec(HttpStatusCode code, string corps)
    {
        var erreur = LireErreur(corps);
        logger.LogWarning("Appel IA refusé par le portail ({Code}): {Raison}.", (int)code, erreur?.Raison ?? "?");
        return code switch
        {
            HttpStatusCode.PaymentRequired => new ErreurMetierException(erreur?.Raison ?? "quota_epuise", erreur?.Message ?? "Quota IA mensuel épuisé."),
            HttpStatusCode.Forbidden => new ErreurMetierException(erreur?.Raison ?? "poste_refuse", erreur?.Message ?? "Le portail refuse l'appel IA pour cette officine."),
            HttpStatusCode.TooManyRequests => new ErreurMetierException("trop_de_requetes", "Trop de demandes d'analyse — patientez quelques instants."),
            HttpStatusCode.Gone => new ErreurMetierException("photos_expirees", "Les photos ont expiré avant l'analyse — reprenez la prise de vue."),
            _ => new HttpRequestException($"Proxy IA du portail: {(int)code} {erreur?.Message}"),
        };
    }

    private static ApiErreur? LireErreur(string corps)
    {
        try
        {
            // An empty or non-JSON body, such as an HTML error page, makes Deserialize throw
            // JsonException; the catch turns that into null so callers fall back to their
            // defaults.
            return JsonSerializer.Deserialize<ApiErreur>(corps, WireJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
