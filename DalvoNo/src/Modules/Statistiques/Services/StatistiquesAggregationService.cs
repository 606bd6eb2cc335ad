/*
 * Runs the statistics work in the background. On start it seeds the schema, then bootstraps the
 * sales and purchase aggregators in that order. It then loops: drain the sales queue, drain the
 * purchase queue, run a nightly full pass when due, and wait. Errors are reported through the
 * progress reporter and the loop goes on; only cancellation stops it.
 */
using Microsoft.Extensions.Hosting;

namespace DalvoNo.Modules.Statistiques.Services;

public sealed class StatistiquesAggregationService : BackgroundService
{
    private readonly StatistiquesSchemaDeployer _deployer;
    private readonly FaitVentesAggregator _aggregator;
    private readonly AchatsAggregator _achats;
    private readonly StatistiquesOptions _options;
    private readonly IAnalyticsProgressReporter _reporter;

    public StatistiquesAggregationService(StatistiquesSchemaDeployer deployer, FaitVentesAggregator aggregator, AchatsAggregator achats, StatistiquesOptions options, IAnalyticsProgressReporter reporter)
    {
        _deployer = deployer;
        _aggregator = aggregator;
        _achats = achats;
        _options = options;
        _reporter = reporter;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A failing start-up step is reported and the next one still runs, so the loop starts even
        // if seeding fails. Cancellation returns without entering the loop.
        try { await _deployer.EnsureDeployedAsync(stoppingToken); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { ReportError(ex); }

        try { await _aggregator.BootstrapIfEmptyAsync(stoppingToken); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { ReportError(ex); }

        try { await _achats.BootstrapIfEmptyAsync(stoppingToken); }
        catch (OperationCanceledException) { return; }
        catch (Exception ex) { ReportError(ex); }

        // MinValue makes the first iteration inside the nightly hour run the full pass, even on
        // the first day.
        var lastFullPass = DateTime.MinValue;

        while (!stoppingToken.IsCancellationRequested)
        {
            // Sales are drained before purchases on each iteration. Only a cancelled step breaks
            // the loop; any other error is reported and the next step runs.
            var ventesOk = await RunStepAsync(() => _aggregator.DrainOnceAsync(stoppingToken));
            if (ventesOk.fatal) break;
            var achatsOk = await RunStepAsync(() => _achats.DrainOnceAsync(stoppingToken));
            if (achatsOk.fatal) break;

            var now = DateTime.Now;
            // With NightlyFullPassHour = 3, the first iteration between 03:00 and 03:59 runs the
            // pass. After a success, lastFullPass is today, so later iterations that hour skip it.
            // After a failure, lastFullPass is unchanged, so the pass is retried every interval
            // until 04:00, then the next night.
            if (now.Hour == _options.NightlyFullPassHour && now.Date > lastFullPass.Date)
            {
                var passeVentes = await RunStepAsync(() => _aggregator.FullPassAsync(stoppingToken));
                if (passeVentes.fatal) break;
                var passeAchats = await RunStepAsync(() => _achats.FullPassAsync(stoppingToken));
                if (passeAchats.fatal) break;
                if (passeVentes.ok && passeAchats.ok)
                {
                    lastFullPass = now;
                    _reporter.Report(new AnalyticsProgressEventArgs { Phase = AnalyticsPhase.FullPassDone });
                }
                else
                {
                    _reporter.Report(new AnalyticsProgressEventArgs
                    {
                        Phase = AnalyticsPhase.Idle, HasError = true,
                        ErrorMessage = "La passe complète de nuit n'a pas abouti — elle sera retentée."
                    });
                }
            }

            // The delay starts after the work, so iterations are DrainIntervalSeconds plus the
            // drain time apart.
            try { await Task.Delay(TimeSpan.FromSeconds(_options.DrainIntervalSeconds), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <returns>fatal : l'étape a été annulée ; ok (uniquement si fatal==false) : l'étape s'est terminée sans erreur.</returns>
    private async Task<(bool fatal, bool ok)> RunStepAsync(Func<Task> etape)
    {
        // Cancellation maps to (true, false); any other exception is reported and maps to (false,
        // false).
        try { await etape(); return (false, true); }
        catch (OperationCanceledException) { return (true, false); }
        catch (Exception ex) { ReportError(ex); return (false, false); }
    }

    private void ReportError(Exception ex) =>
        _reporter.Report(new AnalyticsProgressEventArgs
        {
            Phase = AnalyticsPhase.Idle, HasError = true, ErrorMessage = ex.Message
        });
}

public sealed class StatistiquesOptions
{
    public int DrainIntervalSeconds { get; set; } = 30;

    public int DrainBatchSize { get; set; } = 500;

    public int FullPassChunkSize { get; set; } = 2000;

    /// Heure de la journée (0-23) pendant laquelle on tente la passe complète nocturne.
    public int NightlyFullPassHour { get; set; } = 3;
}
