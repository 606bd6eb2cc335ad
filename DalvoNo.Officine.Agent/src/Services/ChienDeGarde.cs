using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>Filet de sécurité de dernier recours : si la boucle relais est figée
/// (hub sans signe de vie ET aucun tour de boucle), arrêt en code d’échec —
/// le SCM relance alors le service.</summary>
public class ChienDeGarde : BackgroundService
{
    static readonly TimeSpan Sondage = TimeSpan.FromSeconds(30);
    static readonly TimeSpan Grace = TimeSpan.FromMinutes(2);

    readonly EtatConnexionHub _etat;
    readonly ILogger<ChienDeGarde> _logger;

    public ChienDeGarde(EtatConnexionHub etat, ILogger<ChienDeGarde> logger)
    {
        _etat = etat;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The grace period lets the relay loop and the hub connection start before the first
            // check, so start-up is never taken for a freeze.
            await Task.Delay(Grace, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                // Read before the check, only to report the frozen duration in the log.
                var figee = _etat.DepuisDerniereActivite;
                if (_etat.EstFigee)
                {
                    _logger.LogCritical("Boucle relais figée depuis {Minutes:0} min (hub sans signe de vie, aucun tour de boucle) — arrêt en échec pour relance par le SCM.",
                        figee.TotalMinutes);
                    // Laisser le log s'écrire, puis sortir en code d'échec.
                    await Task.Delay(TimeSpan.FromMilliseconds(500), CancellationToken.None);
                    // Environment.Exit skips the host's graceful shutdown. The non-zero code is
                    // what makes the service control manager count a failure and restart.
                    Environment.Exit(1);
                }
                await Task.Delay(Sondage, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
