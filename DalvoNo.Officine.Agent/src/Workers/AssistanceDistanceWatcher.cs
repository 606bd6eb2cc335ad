/*
 * Runs AssistanceDistance.PasserAsync as a hosted background loop. It waits two minutes after
 * start, then runs one pass every fifteen minutes until the host stops. A failed pass is logged as
 * a warning and the loop continues.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DalvoNo.Infrastructure.Assistance;

namespace DalvoNo.Officine.Agent.Workers;

/// <summary>Le relais de l'assistance à distance : lance une passe de <see cref="AssistanceDistance"/> à intervalle régulier.</summary>
public class AssistanceDistanceWatcher : BackgroundService
{
    /// <summary>L'intervalle entre deux passes.</summary>
    private static readonly TimeSpan Intervalle = TimeSpan.FromMinutes(15);

    private Microsoft.Extensions.Logging.ILogger<AssistanceDistanceWatcher> _logger;

    public AssistanceDistanceWatcher(Microsoft.Extensions.Logging.ILogger<AssistanceDistanceWatcher> logger)
    {
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the host stops during this start delay, the method returns without running any pass.
        try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Only cancellation from the stopping token ends the loop. An
            // OperationCanceledException from any other source fails the filter and is logged like
            // any other error.
            try { await AssistanceDistance.PasserAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Assistance à distance : passe impossible."); }

            try { await Task.Delay(Intervalle, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }
}
