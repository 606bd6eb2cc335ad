using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Infrastructure.Detection;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>Service de l'agent officine qui détecte le chiffrement de fichiers par un rançongiciel
/// et déclenche une <b>alerte Telegram immédiate</b> via les notifications de l'officine.</summary>
public class DetectionChiffrementWatcher : BackgroundService
{
    /// <summary>Une passe toutes les 5 min.</summary>
    static readonly TimeSpan Passe = TimeSpan.FromMinutes(5);

    /// <summary>Attente avant une nouvelle tentative si la passe en cours a échoué.</summary>
    static readonly TimeSpan AttenteApresEchec = TimeSpan.FromMinutes(10);

    readonly NotificationsOfficineService _notifications;
    readonly ILogger<DetectionChiffrementWatcher> _logger;

    public DetectionChiffrementWatcher(NotificationsOfficineService notifications, ILogger<DetectionChiffrementWatcher> logger)
    {
        _notifications = notifications;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Premier passage différé de 30 secondes : laisser les autres services de l'hôte démarrer.
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

        // AlerterAsync is the callback for each detected event. The service is disposed when
        // ExecuteAsync ends, including on cancellation.
        using var service = new DetectionChiffrementService(AlerterAsync, Environment.MachineName);
        // Résolution des dossiers et dépose des appâts au démarrage.
        try
        {
            service.Demarrer();
            _logger.LogInformation(
                "Détection de chiffrement armée sur {N} dossier(s) : {Dossiers} — {Appats} appât(s).",
                service.Surveillance?.DossiersActifs.Count ?? 0,
                string.Join(" ; ", service.Surveillance?.DossiersActifs ?? Array.Empty<string>()),
                service.Appats.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Détection de chiffrement : démarrage impossible.");
            // After a failed start, detection stays off until the agent restarts. No later attempt
            // is made.
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(Passe, stoppingToken);
                // An empty report means nothing worth logging happened during the pass.
                string bilan = await service.PasserAsync(DateTime.Now, stoppingToken);
                if (bilan.Length > 0)
                    _logger.LogInformation("Détection de chiffrement : {Faits}", bilan);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Passe de détection en échec — nouvelle tentative dans {N} min.", AttenteApresEchec.TotalMinutes);
                // This wait adds to the normal delay at the top of the loop: after a failure, the
                // next pass runs about 15 min later (10 + 5).
                await Task.Delay(AttenteApresEchec, stoppingToken);
            }
        }
    }

    /// <summary>Alerte d'un fait : Telegram immédiat (<see cref="NotificationsOfficineService.DeclencherLotTelegramAsync"/>).</summary>
    Task AlerterAsync(string entete, IReadOnlyList<string> lignes, string cleUnicite) =>
        _notifications.DeclencherLotTelegramAsync(
            entete,
            lignes.Select(l => new NotificationsOfficineService.ElementAlerte { Ligne = l, CleUnicite = cleUnicite }).ToList());
}
