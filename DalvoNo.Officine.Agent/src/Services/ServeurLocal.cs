using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Relais local (« mode officine ») : sur le réseau de la pharmacie, un téléphone appairé
/// (<see cref="AppareilsLocaux"/>) envoie ses requêtes directement au poste, sans passer par le portail.
/// Écoute https (http.sys) sur <see cref="Port"/>, certificat local lié au port par <see cref="CertificatLocal"/> ;
/// <c>POST /agent/executer</c> avec <c>Authorization: Bearer &lt;jeton d'appareil&gt;</c> et un
/// <see cref="AgentRequest"/> rend l'<see cref="AgentResponse"/> du même <see cref="MethodRouter"/> que le relais
/// portail. Sans certificat prêt, le mode officine reste fermé (le relais portail, lui, continue).
/// </summary>
public class ServeurLocal : BackgroundService
{
    /// <summary>Port https du relais local.</summary>
    public const int Port = 47443;

    private readonly CertificatLocal _certificat;
    private readonly AppareilsLocaux _appareils;
    private readonly MethodRouter _routeur;
    private readonly ILogger<ServeurLocal> _logger;

    public ServeurLocal(CertificatLocal certificat, AppareilsLocaux appareils, MethodRouter routeur, ILogger<ServeurLocal> logger)
    {
        _certificat = certificat;
        _appareils = appareils;
        _routeur = routeur;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Préparer journalise lui-même la raison d'un échec (magasin machine, netsh).
        if (!_certificat.Preparer(Port))
            return;

        using var ecoute = new HttpListener();
        ecoute.Prefixes.Add($"https://+:{Port}/");
        try
        {
            ecoute.Start();
        }
        catch (Exception ex) when (ex is HttpListenerException or PlatformNotSupportedException)
        {
            _logger.LogError(ex, "Relais local : écoute https impossible sur le port {Port} — mode officine fermé.", Port);
            return;
        }
        _logger.LogInformation("Relais local à l'écoute sur le port {Port} ({Appareils} appareil(s) appairé(s)).",
            Port, _appareils.Tous().Count);

        using var arret = stoppingToken.Register(ecoute.Stop);
        while (!stoppingToken.IsCancellationRequested)
        {
            HttpListenerContext contexte;
            try
            {
                contexte = await ecoute.GetContextAsync();
            }
            catch (Exception) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }
            _ = TraiterAsync(contexte, stoppingToken);
        }
    }

    private async Task TraiterAsync(HttpListenerContext contexte, CancellationToken ct)
    {
        var reponse = contexte.Response;
        try
        {
            var requete = contexte.Request;
            if (requete.HttpMethod != "POST" || requete.Url?.AbsolutePath != "/agent/executer")
            {
                reponse.StatusCode = 404;
                return;
            }
            var entete = requete.Headers["Authorization"] ?? "";
            var jeton = entete.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? entete[7..].Trim() : "";
            if (!_appareils.EstAppaire(jeton))
            {
                reponse.StatusCode = 401;
                return;
            }
            var demande = await JsonSerializer.DeserializeAsync<AgentRequest>(requete.InputStream, WireJson.Options, ct);
            if (demande is null)
            {
                reponse.StatusCode = 400;
                return;
            }
            var resultat = await _routeur.RouterAsync(demande, ct);
            reponse.StatusCode = 200;
            reponse.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(reponse.OutputStream, resultat, WireJson.Options, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Relais local : requête en échec.");
            reponse.StatusCode = 500;
        }
        finally
        {
            try { reponse.Close(); } catch (Exception) { }
        }
    }
}
