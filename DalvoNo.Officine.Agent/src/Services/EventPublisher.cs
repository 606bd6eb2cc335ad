/*
 * Authenticates with the portal, wraps the serialized payload in an event stamped with the current
 * UTC time, and posts it with a bearer token. The boolean tells the caller whether the event is
 * settled. It is true on success or on a 4xx refusal. It is false when no session is obtained, on
 * any other non-success status, or when the request fails or is cancelled, so the event can be
 * sent again later.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Notifications;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Pousse un événement vers le portail. L'agent <b>surveille</b> : il envoie, le portail décide
/// qui reçoit quoi. Un refus du portail (4xx) n'est pas rejoué — le rejeu ne corrigerait
/// pas la requête et boucherait la file avec une notification qui ne peut partir.
/// </summary>
public class EventPublisher
{
    private readonly PortalAuthClient authClient;
    private readonly IHttpClientFactory httpFactory;
    private readonly ILogger<EventPublisher> logger;
    private readonly AgentOptions options;

    public EventPublisher(PortalAuthClient authClient, IHttpClientFactory httpFactory,
                          IOptions<AgentOptions> options, ILogger<EventPublisher> logger)
    {
        this.authClient = authClient;
        this.httpFactory = httpFactory;
        this.logger = logger;
        this.options = options.Value;
    }

    /// <summary>
    /// Serializes with the shared wire options, then delegates, so both entry points post the same
    /// JSON shape.
    /// </summary>
    public Task<bool> PublierAsync<T>(TypeNotification type, string cleUnicite, T donnees, CancellationToken ct)
        => PublierJsonAsync(type, cleUnicite, JsonSerializer.Serialize(donnees, WireJson.Options), ct);

    public async Task<bool> PublierJsonAsync(TypeNotification type, string cleUnicite, string donneesJson, CancellationToken ct)
    {
        var session = await authClient.AuthentifierAsync(ct);
        // Nothing was sent, so returning false keeps the event pending for a later attempt.
        if (session is null) return false;

        var evenement = new EvenementPush(type, cleUnicite, donneesJson, DateTime.UtcNow);
        try
        {
            var http = httpFactory.CreateClient("portal-events");
            // The leading slash makes the path absolute, so any path already in PortalUrl is
            // replaced rather than extended.
            using var requete = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(options.PortalUrl), "/api/agent/v1/events"))
            {
                Content = JsonContent.Create(evenement, options: WireJson.Options)
            };
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

            var reponse = await http.SendAsync(requete, ct);
            if (reponse.IsSuccessStatusCode)
            {
                logger.LogInformation("Événement {Type} publié ({Cle}).", type, cleUnicite);
                return true;
            }
            // For example, 404 yields true (dropped), while 503 or a 3xx yields false (retried).
            var abandon = (int)reponse.StatusCode is >= 400 and < 500;
            logger.LogWarning("Événement {Type} refusé ({Code}) — {Suite}.",
                type, (int)reponse.StatusCode, abandon ? "abandonné" : "sera réessayé");
            return abandon;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "Portail injoignable pour l'événement {Type} — sera réessayé.", type);
            // An HttpClient timeout surfaces as TaskCanceledException too, so it is also treated
            // as retriable.
            return false;
        }
    }
}
