using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Authentification du démon auprès du portail. Symétrique à <c>AgentAuthController</c> et à
/// <c>DisponibiliteClient</c> du serveur : AgentKey + machine_id + version dans <c>AgentAuthRequest</c>,
/// jeton court durée dans <c>AgentAuthResponse</c> — il ne transite jamais par le Gateway.
/// </summary>
public class PortalAuthClient
{
    private readonly HttpClient _http;
    private readonly AgentKeyStore _cleStore;
    private readonly ILogger<PortalAuthClient> _logger;
    private readonly AgentOptions options;

    /// <summary>
    /// Garde anti-abandon (une clé transitoire attribuée tournait depuis le 31/07 dans
    /// une boucle de refus toutes les ~30 s jusqu'au 28/08, parfois en double instance). Une clé
    /// qui VIENT d'échouer (401/403 — déjà révoquée ou d'officine abandonnée — ou rafale 429 du
    /// portail) n'est plus retentée pendant une durée-borne, sauf action de sa part (recharge /
    /// changement de clé / succès) qui lève le silence d'office. Statique : survit à la
    /// reconstruction des proxies typés ; partagée par l'ancienne et la nouvelle instance de la
    /// double instance fautive.
    /// </summary>
    private static readonly object verrouRefus = new();
    /// <summary>
    /// These three fields change together under verrouRefus; reading them outside the lock could
    /// mix one refusal's key with another's deadline.
    /// </summary>
    private static string? cleRefusee;
    private static DateTime silenceJusquUtc;

    /// <summary>Motif du dernier refus – dédoublonne le journal des passes suivantes.</summary>
    private static string? motifRefus;

    /// <summary>
    /// For 401/403 and for a missing local key.
    /// </summary>
    private static readonly TimeSpan SilenceRefus = TimeSpan.FromMinutes(15);
    /// <summary>
    /// For a 429 without a usable Retry-After header.
    /// </summary>
    private static readonly TimeSpan SilenceDebordement = TimeSpan.FromMinutes(5);

    public PortalAuthClient(HttpClient http, IOptions<AgentOptions> options, AgentKeyStore cleStore,
        ILogger<PortalAuthClient> logger)
    {
        _http = http;
        _cleStore = cleStore;
        _logger = logger;
        this.options = options.Value;
    }

    /// <summary>
    /// Obtient un jeton agent auprès du portail.
    /// Retourne <c>null</c> si l'agent n'est pas enrôlé, si le portail le refuse
    /// (clé révoquée ou officine abandonnée) ou s'il est injoignable : le démon attend
    /// alors sans rien consommer.
    /// </summary>
    public async Task<AgentAuthResponse?> AuthentifierAsync(CancellationToken ct)
    {
        var cle = _cleStore.Lire();
        if (string.IsNullOrEmpty(cle))
        {
            // The missing-key case reuses the silence state with an empty key, so the enrollment
            // hint is logged once per 15 minutes, not on every pass.
            if (EntrerEnSilence("", "aucune_cle", SilenceRefus)) // une chaîne vide jamais utilisée n'est jamais « sous silence »
                _logger.LogError("Aucune AgentKey locale — lancez « DalvoNo.Officine.Agent --enroler » sur ce poste.");
            return null;
        }

        // Only the exact key that was refused is silenced; a different key read from the store is
        // tried at once.
        if (EstSousSilence(cle))
            return null; // refus déjà avéré : pas de nouvel essai ni de journal à chaque passe.

        HttpResponseMessage reponse;
        try
        {
            reponse = await _http.PostAsJsonAsync(
                options.AuthUri,
                new AgentAuthRequest(options.MachineId, cle, AgentVersion.Actuelle),
                ct);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Portail injoignable pour l'authentification agent.");
            return null;
        }

        // Success clears any silence, so a later refusal is logged again as new.
        if (reponse.IsSuccessStatusCode)
        {
            LeverSilence();
            return await reponse.Content.ReadFromJsonAsync<AgentAuthResponse>(ct);
        }

        var erreur = await LireErreurAsync(reponse, ct);
        var raison = erreur?.Raison ?? reponse.ReasonPhrase ?? "inconnu";
        var code = (int)reponse.StatusCode;
        // Example: 429 with Retry-After of 120 s silences for two minutes; without the header,
        // five.
        var silence = code switch
        {
            401 or 403 => SilenceRefus, // clé révoquée / transitoire abandonnée : re-tenter tout de suite est inutile
            429 => LireRetryAfter(reponse) ?? SilenceDebordement, // rafale du portail : son seau couvre déjà
            _ => TimeSpan.Zero // 5xx / réseau : la passe suivante fera la bonne décision
        };
        // Errors with no silence are logged on every pass and never recorded, so they do not
        // disturb an existing silence.
        if (silence == TimeSpan.Zero)
        {
            _logger.LogError("Authentification agent refusée ({Code}): {Raison}.", code, raison);
            return null;
        }
        // Re-entering silence with the same key and reason only extends the deadline; the log line
        // is written once per new refusal.
        if (EntrerEnSilence(cle, raison, silence))
            _logger.LogError("Authentification agent refusée ({Code}) : {Raison}. Nouvelles tentatives suspendues {Minutes} min — un ré-enrôlement (« --enroler ») les reprend immédiatement.",
                code, raison, (int)silence.TotalMinutes);
        return null;
    }

    /// <summary>Vrai tant que la durée-borne du refus courant n'est pas écoulée pour <paramref name="cle"/>.</summary>
    private static bool EstSousSilence(string cle)
    {
        lock (verrouRefus)
            return cle == cleRefusee && DateTime.UtcNow < silenceJusquUtc;
    }

    /// <summary>
    /// Enregistre le refus (motif, durée-borne) ; renvoie vrai s'il est NOUVEAU — appelant journalise —
    /// et faux sinon — appelant reste silencieux : une boucle à 1 h d'intervalle sans silence donne
    /// 41 000 lignes / 30 Mo par an pour un même poste.
    /// </summary>
    private static bool EntrerEnSilence(string cle, string motif, TimeSpan duree)
    {
        lock (verrouRefus)
        {
            // A refusal counts as new when the key or reason changes or the previous silence has
            // already expired.
            var nouveau = cle != cleRefusee || motif != motifRefus || DateTime.UtcNow >= silenceJusquUtc;
            cleRefusee = cle;
            motifRefus = motif;
            // The deadline is always reset from now, even when the refusal is not new.
            silenceJusquUtc = DateTime.UtcNow + duree;
            return nouveau;
        }
    }

    /// <summary>Une authentification aboutie (ou une action de l'officine) lève le silence.</summary>
    private static void LeverSilence()
    {
        lock (verrouRefus)
        {
            cleRefusee = null;
            motifRefus = null;
            // default deadline is in the past, so EstSousSilence returns false at once.
            silenceJusquUtc = default;
        }
    }

    /// <summary>Durée du silence dicté par le portail (en-tête <c>Retry-After</c> d'une rafale de jetons).</summary>
    private static TimeSpan? LireRetryAfter(HttpResponseMessage reponse)
    {
        var entete = reponse.Headers.RetryAfter;
        if (entete is null)
            return null;
        // A zero or negative delta and a date already past are ignored, letting the caller fall
        // back to five minutes.
        if (entete.Delta is { } delta && delta > TimeSpan.Zero)
            return delta;
        if (entete.Date is { } date && date > DateTimeOffset.UtcNow)
            return date - DateTimeOffset.UtcNow;
        return null;
    }

    /// <summary>
    /// Config d'officine « embarquée » : secrets fournisseur de la file imprimante,
    /// mot de passe de sauvegarde des backups DPI.
    /// Best-effort — <c>null</c> en cas d'échec : les secrets locaux restent inchangés, la passe suivante réessaiera.
    /// </summary>
    public async Task<AgentConfigResponse?> RecupererConfigAsync(string jetonAgent, CancellationToken ct)
    {
        // Any failure, including network errors and cancellation, becomes null so the caller keeps
        // the current local secrets.
        try
        {
            using var requete = new HttpRequestMessage(HttpMethod.Get, options.ConfigUri);
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jetonAgent);

            using var reponse = await _http.SendAsync(requete, ct);
            if (reponse.IsSuccessStatusCode)
                return await reponse.Content.ReadFromJsonAsync<AgentConfigResponse>(ct);

            var erreur = await LireErreurAsync(reponse, ct);
            _logger.LogWarning("Config agent refusée ({Code}): {Raison}.",
                (int)reponse.StatusCode, erreur?.Raison ?? reponse.ReasonPhrase);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Récupération de la config agent en échec (secrets inchangés).");
            return null;
        }
    }

    /// <summary>
    /// Enrôlement par identifiants (Lot C, mode interactif) : connexion portail puis
    /// <c>POST /agent/register</c>. La clé est écrite atomiquement dans le coffre local.
    /// </summary>
    public async Task<bool> EnrolerAsync(string email, string motDePasse, CancellationToken ct)
    {
        // The e-mail/password are used only to obtain a short session token for the register call
        // and are not stored.
        var login = await _http.PostAsJsonAsync(options.LoginUri, new LoginRequest(email, motDePasse), ct);
        if (!login.IsSuccessStatusCode)
        {
            var erreur = await LireErreurAsync(login, ct);
            _logger.LogError("Connexion au portail refusée ({Code}): {Raison}.",
                (int)login.StatusCode, erreur?.Raison ?? login.ReasonPhrase);
            return false;
        }

        var session = await login.Content.ReadFromJsonAsync<LoginResponse>(ct);
        if (session is null)
            return false;

        using var requete = new HttpRequestMessage(HttpMethod.Post, options.RegisterUri)
        {
            Content = JsonContent.Create(new AgentRegisterRequest(options.MachineId, options.NomPc, AgentVersion.Actuelle)),
        };
        // Registration is authorised by the user session token, not by an agent key, since none
        // exists yet.
        requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);

        var reponse = await _http.SendAsync(requete, ct);
        if (!reponse.IsSuccessStatusCode)
        {
            var erreur = await LireErreurAsync(reponse, ct);
            _logger.LogError("Enrôlement refusé ({Code}): {Raison} — {Message}.",
                (int)reponse.StatusCode, erreur?.Raison, erreur?.Message);
            return false;
        }

        var resultat = await reponse.Content.ReadFromJsonAsync<AgentRegisterResponse>(ct);
        if (resultat is null)
            return false;

        try
        {
            // Only a key actually written counts as enrollment; an error other than access or I/O
            // propagates to the caller.
            _cleStore.Ecrire(resultat.AgentKey);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Erreur 36 (9 mars 2026) : le portail a bien attribué la clé, mais le coffre local
            // refuse l'écriture (%ProgramData%\DalvoNo protégé, ex. 0x800702D3) -> l'enrôlement
            // ne « colle » pas. On log l'échec au lieu de le masquer par un SUCCÈS trompeur.
            _logger.LogError(ex,
                "Enrôlement accepté par le portail mais impossible d'écrire la clé ({Chemin}). "
                + "Relancez l'enrôlement en tant qu'administrateur, ou accordez au compte l'écriture "
                + "sur ce dossier, puis réessayez.",
                options.CheminCle);
            // The portal already assigned a key, so rerunning enrollment with write rights is
            // needed for it to take effect locally.
            return false;
        }

        _logger.LogInformation("Agent enrôlé pour l'officine « {Officine} ».", resultat.NomOfficine);
        return true;
    }

    /// <summary>
    /// Error bodies are optional; an empty or non-JSON body yields null and callers fall back to
    /// ReasonPhrase.
    /// </summary>
    private static async Task<ApiErreur?> LireErreurAsync(HttpResponseMessage reponse, CancellationToken ct)
    {
        try
        {
            return await reponse.Content.ReadFromJsonAsync<ApiErreur>(ct);
        }
        catch
        {
            return null;
        }
    }
}
