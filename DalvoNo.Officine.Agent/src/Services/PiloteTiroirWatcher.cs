using Microsoft.Extensions.Hosting;
using DalvoNo.Infrastructure.Pilotes;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Réparation périodique du pilote du tiroir-caisse : après un délai de démarrage, puis toutes les
/// <see cref="Intervalle"/>, tente de réparer le pilote si nécessaire et journalise son état
/// lorsqu'il est installé.
/// </summary>
public class PiloteTiroirWatcher : BackgroundService
{
    /// <summary>
    /// Between repair passes; the first pass only comes after the 60 s startup delay.
    /// </summary>
    private static readonly TimeSpan Intervalle = TimeSpan.FromHours(6);

    private readonly Microsoft.Extensions.Logging.ILogger<PiloteTiroirWatcher> _logger;

    public PiloteTiroirWatcher(Microsoft.Extensions.Logging.ILogger<PiloteTiroirWatcher> logger) => _logger = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Laisse l'hôte finir de démarrer (QZ Tray peut être lancé dans la foulée).
        try { await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Each cycle runs one repair pass then waits, so a failing pass is retried at most every
        // six hours.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A null state or a driver that is not installed is not logged, which keeps idle
                // workstations quiet.
                var etat = await ReparationPiloteTiroir.ReparerSiNecessaireAsync(stoppingToken);
                if (etat?.PiloteInstalle == true)
                    _logger.LogInformation("Tiroir-caisse : {Message}", etat.Message);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Jamais bloquant pour l'hôte ni pour l'UI : on note et on réessaiera au prochain cycle.
                _logger.LogWarning(ex, "Tiroir-caisse : passe de réparation du pilote impossible.");
            }

            // Cancellation during the wait ends the loop without an exception reaching the host.
            try { await Task.Delay(Intervalle, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
