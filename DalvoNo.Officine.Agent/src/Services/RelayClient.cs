using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Service de fond de l'agent officine : maintient un canal <b>SignalR sortant</b> vers le portail,
/// reconnexion <b>perpétuelle</b> côté client (boucle + délai avec gigue) ET côté SignalR
/// (<see cref="ReconnexionPerpetuelle"/> : aucun abandon), heartbeat périodique et reconstruction complète
/// de la connexion si la reconnexion SignalR reste bloquée trop longtemps.
/// <para>
/// <b>Politique de reconnexion</b> : 0s / +2s / +10s puis <b>+30s indéfiniment</b>. En cas d'échec
/// d'authentification, nouvelle tentative après une minute ; en cas d'échec de connexion, après 8s plus une gigue.
/// </para>
/// </summary>
public class RelayClient : BackgroundService
{
    /// <summary>
    /// Time between heartbeats while connected. It also sets how long BattreCoeurAsync waits before
    /// it next looks at the state.
    /// </summary>
    private static readonly TimeSpan IntervalleHeartbeat = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan AttenteApresEchecAuth = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The base delay after a connection failure. With jitter the real wait is 8 to 12 s, because
    /// AvecGigue adds from 0 up to just under 4000 ms.
    /// </summary>
    private static readonly TimeSpan AttenteApresEchecConnexion = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Délai maximal pour <b>OUVRIR la connexion</b> (<c>hub.StartAsync</c>) avant annulation : sans ce délai, une
    /// route figée ou un DNS qui ne répond plus peut bloquer <c>StartAsync</c> très longtemps et suspendre la boucle principale.
    /// </summary>
    private static readonly TimeSpan DelaiConnexion = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Délai maximal pendant lequel la connexion peut rester hors de l'état connecté avant d'être reconstruite.
    /// </summary>
    private static readonly TimeSpan ReconnexionMaxAvantReconstruction = TimeSpan.FromSeconds(45);

    /// <summary>Granularité de sondage de l'état SignalR pendant l'attente de reconnexion.</summary>
    private static readonly TimeSpan SondageReconnexion = TimeSpan.FromSeconds(5);

    /// <summary>Marqueur de méthode côté portail (AgentSignalRHub.Executer).</summary>
    private const string NomMethodeExecuter = "Executer";

    /// <summary>Marqueur de méthode pour transmettre la réponse (AgentSignalRHub.Repondre).</summary>
    private const string NomMethodeRepondre = "Repondre";

    /// <summary>Marqueur de méthode pour le heartbeat (AgentSignalRHub.Heartbeat).</summary>
    private const string NomMethodeHeartbeat = "Heartbeat";

    private readonly PortalAuthClient authClient;
    private readonly AgentConfigStore configStore;
    private readonly MethodRouter routeur;
    private readonly EtatConnexionHub etatConnexion;
    private readonly IHttpClientFactory httpFactory;
    private readonly ILogger<RelayClient> logger;
    private readonly AgentOptions options;

    /// <summary>
    /// Kept so StopAsync can close the live connection. It is set before StartAsync, so a
    /// connection that is still opening can be stopped as well.
    /// </summary>
    private HubConnection? connexion;
    /// <summary>
    /// The latest access token, reused for out-of-band uploads. Construire and
    /// DeposerSiVolumineuseAsync both replace it.
    /// </summary>
    private string? jetonCourant;

    public RelayClient(IOptions<AgentOptions> options, PortalAuthClient authClient, AgentConfigStore configStore,
                       MethodRouter routeur, EtatConnexionHub etatConnexion, IHttpClientFactory httpFactory,
                       ILogger<RelayClient> logger)
    {
        this.authClient = authClient;
        this.configStore = configStore;
        this.routeur = routeur;
        this.etatConnexion = etatConnexion;
        this.httpFactory = httpFactory;
        this.logger = logger;
        this.options = options.Value;
    }

    /// <summary>Ajoute au délai de base une gigue aléatoire comprise entre 0 et la moitié de ce délai.</summary>
    private static TimeSpan AvecGigue(TimeSpan bas) =>
        bas + TimeSpan.FromMilliseconds(Random.Shared.Next(0, (int)(bas.TotalMilliseconds / 2)));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Marked at the top of each pass, including passes that end in a wait after an auth
            // failure, so the loop is seen as alive even while offline.
            etatConnexion.MarquerBoucleActive();
            try
            {
                // A null token means authentication failed without throwing. The loop waits a full
                // minute instead of the shorter jittered retry.
                var jeton = await authClient.AuthentifierAsync(stoppingToken);
                if (jeton is null)
                {
                    await Task.Delay(AttenteApresEchecAuth, stoppingToken);
                    continue;
                }

                logger.LogInformation("Officine « {Officine} » — connexion au hub {Hub}.", jeton.NomOfficine, options.HubUri);

                // configuration de l'officine récupérée à chaque (re)connexion
                var config = await authClient.RecupererConfigAsync(jeton.AccessToken, stoppingToken);
                // Config is stored before the hub starts, so requests arriving right after
                // connecting see the config for this connection.
                configStore.Definir(config);

                var connexionTemp = Construire(jeton.AccessToken);
                try
                {
                    connexion = connexionTemp;
                    using (var ctsConnexion = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
                    {
                        // The linked source stops StartAsync either on service shutdown or after
                        // 15 s. The timeout surfaces as an exception handled by the generic catch,
                        // because stoppingToken is not cancelled.
                        ctsConnexion.CancelAfter(DelaiConnexion);
                        await connexionTemp.StartAsync(ctsConnexion.Token);
                    }
                    logger.LogInformation("Agent connecté au portail.");
                    etatConnexion.MarquerVivant();

                    // rend la main quand la connexion est perdue ou bloquée : elle est alors reconstruite
                    await BattreCoeurAsync(connexionTemp, stoppingToken);
                }
                finally
                {
                    // Always disposed, whether the start failed, the connection dropped or a
                    // rebuild was requested. The next pass then builds a fresh connection with a
                    // fresh token.
                    await connexionTemp.DisposeAsync();
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // gigue aléatoire : évite la synchronisation des tentatives quand de nombreuses officines
                // tombent en même temps après un redémarrage du portail
                var delai = AvecGigue(AttenteApresEchecConnexion);
                logger.LogWarning(ex, "Connexion au portail perdue — nouvelle tentative dans {Delai:0}s.", delai.TotalSeconds);
                await Task.Delay(delai, stoppingToken);
            }
        }
    }

    private HubConnection Construire(string jetonAgent)
    {
        // The token provider closes over jetonAgent, so this connection always sends the token it
        // was built with. SignalR's own reconnects reuse that token.
        jetonCourant = jetonAgent;
        var hub = new HubConnectionBuilder()
            .WithUrl(options.HubUri, o => o.AccessTokenProvider = () => Task.FromResult<string?>(jetonAgent))
            // Politique de retry PERPÉTUEL : 0s, 2s, 10s puis 30s indéfiniment.
            .WithAutomaticReconnect(new ReconnexionPerpetuelle())
            .Build();

        // Direction serveur → agent : le portail invoque l'agent pour chaque requête du poste-blanc
        hub.On<AgentRequest>(NomMethodeExecuter, requete => TraiterAsync(hub, requete));

        hub.Reconnecting += ex =>
        {
            logger.LogWarning(ex, "Reconnexion au portail en cours…");
            return Task.CompletedTask;
        };
        hub.Reconnected += _ =>
        {
            logger.LogInformation("Reconnecté au portail.");
            return Task.CompletedTask;
        };

        return hub;
    }

    /// <summary>
    /// Runs once per portal request. Every failure is caught here, so one bad request never breaks
    /// the handler or the connection.
    /// </summary>
    private async Task TraiterAsync(HubConnection hub, AgentRequest requete)
    {
        try
        {
            // No cancellation token is used: a request already accepted runs to the end even while
            // the service stops.
            var reponse = await routeur.RouterAsync(requete, CancellationToken.None);
            reponse = await DeposerSiVolumineuseAsync(reponse);
            await hub.SendAsync(NomMethodeRepondre, reponse);
        }
        catch (Exception ex)
        {
            // la corrélation côté serveur tombera en délai d'expiration — on logge l'échec de transmission
            logger.LogError(ex, "Réponse non transmise (corrélation {CorrelationId}).", requete.CorrelationId);
        }
    }

    /// <summary>
    /// Réponse volumineuse (plus de 256 Ko) → canal HORS-BANDE au lieu du hub : le relais SignalR du portail
    /// ferme la connexion au-delà de 512 Ko, ce qui faisait tomber l'agent à chaque réponse trop grosse.
    /// </summary>
    private async Task<AgentResponse> DeposerSiVolumineuseAsync(AgentResponse reponse)
    {
        var payload = reponse.PayloadJson;
        // Length is in UTF-16 characters, not bytes: 256 * 1024 = 262144 characters. A null or
        // shorter payload goes back inline unchanged.
        if (payload is null || payload.Length <= 256 * 1024)
            return reponse;

        try
        {
            // At most two attempts. The second only happens after a 401, and it always fetches a
            // new token first.
            for (var tentative = 0; tentative < 2; tentative++)
            {
                var jeton = jetonCourant;
                if (tentative > 0 || jeton is null)
                {
                    // Also updates jetonCourant, so later uploads reuse the refreshed token.
                    jeton = (await authClient.AuthentifierAsync(CancellationToken.None))?.AccessToken;
                    jetonCourant = jeton;
                }
                // With no token the upload cannot be made, so the response falls back to being
                // sent inline.
                if (jeton is null) break;

                var client = httpFactory.CreateClient("portal-reponses");
                using var requete = new HttpRequestMessage(HttpMethod.Post,
                    new Uri(new Uri(options.PortalUrl), ReponsesVolumineuses.Chemin(reponse.CorrelationId)));
                requete.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", jeton);
                requete.Content = new StringContent(payload, System.Text.Encoding.UTF8, "text/plain");
                using var depot = await client.SendAsync(requete);
                // On success the payload is cleared and flagged as out-of-band, so only the small
                // envelope travels over the hub.
                if (depot.IsSuccessStatusCode)
                    return reponse with { PayloadJson = null, PayloadHorsBande = true };

                // Any status other than 401 is final. The loop stops and the payload is sent
                // inline.
                if (depot.StatusCode != System.Net.HttpStatusCode.Unauthorized) // 401 → rafraîchir le jeton et rejouer
                {
                    logger.LogWarning("Dépôt de réponse volumineuse refusé ({Code}) — envoi en ligne.", (int)depot.StatusCode);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Dépôt de réponse volumineuse impossible — envoi en ligne.");
        }

        // The warning threshold of 400 * 1024 characters sits below the 512 KB cutoff described
        // above, so oversized inline sends show up in logs before they cut the connection.
        if (payload.Length > 400 * 1024)
            logger.LogWarning("Réponse de {Taille} Ko envoyée sur le hub (corrélation {CorrelationId}) : au-delà de 512 Ko le portail coupe la connexion.",
                              payload.Length / 1024, reponse.CorrelationId);
        return reponse;
    }

    private async Task BattreCoeurAsync(HubConnection hub, CancellationToken ct)
    {
        var horsLigne = System.Diagnostics.Stopwatch.StartNew();
        // Returns when the hub is fully Disconnected, meaning SignalR gave up or was stopped. The
        // outer loop then rebuilds.
        while (!ct.IsCancellationRequested && hub.State != HubConnectionState.Disconnected)
        {
            if (hub.State == HubConnectionState.Connected)
            {
                // The stopwatch measures time since the hub was last seen Connected. The rebuild
                // threshold counts from here.
                horsLigne.Restart();
                // A heartbeat that fails is only logged. Liveness is marked only after a send that
                // succeeds.
                try { await hub.SendAsync(NomMethodeHeartbeat, new AgentHeartbeat(AgentVersion.Actuelle, DateTime.UtcNow), ct); etatConnexion.MarquerVivant(); }
                catch (Exception ex) { logger.LogDebug(ex, "Heartbeat non transmis."); }
                await Task.Delay(IntervalleHeartbeat, ct);
            }
            else
            {
                // le retry automatique de SignalR est en cours — on ne lutte pas, sauf si ça dure vraiment
                // trop longtemps : la connexion est alors reconstruite.
                if (horsLigne.Elapsed > ReconnexionMaxAvantReconstruction)
                {
                    // Reached once the hub has been out of the Connected state for more than 45 s.
                    // With 5 s polling the rebuild happens between 45 and 50 s after that point.
                    logger.LogWarning("Reconnexion SignalR bloquée > {Delai:0}s — reconstruction complète de la connexion.",
                                      ReconnexionMaxAvantReconstruction.TotalSeconds);
                    // l'appelant dispose la connexion et en construit une nouvelle
                    return;
                }
                await Task.Delay(SondageReconnexion, ct);
            }
        }
    }

    /// <summary>
    /// The connection is stopped first so the Executer handler and the heartbeat end. The base then
    /// cancels stoppingToken and waits for ExecuteAsync.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (connexion is not null)
                await connexion.StopAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Arrêt de la connexion hub — déjà fermée.");
        }

        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Politique de retry SignalR PERPÉTUELLE : palier court au démarrage (0s, 2s, 10s) puis 30s pour
    /// toute reconnexion ultérieure, sans JAMAIS renvoyer null (SignalR appelle la méthode sans fin).
    /// </summary>
    private sealed class ReconnexionPerpetuelle : IRetryPolicy
    {
        /// <summary>
        /// PreviousRetryCount starts at 0, so the first retry is immediate. From the fourth attempt
        /// on, the delay is 30 s. Null is never returned, so SignalR's own reconnect never gives
        /// up.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
            retryContext.PreviousRetryCount switch
            {
                0 => TimeSpan.Zero,
                1 => TimeSpan.FromSeconds(2),
                2 => TimeSpan.FromSeconds(10),
                _ => TimeSpan.FromSeconds(30)
            };
    }
}
