/*
 * Runs the statistics aggregation in the background for as long as the host runs. At start it asks
 * the aggregator for a full pass if no stats exist yet. It then loops: drain the queue, run a full
 * pass once a day at the configured local hour, and wait DrainIntervalSeconds. Errors are reported
 * and the loop keeps going; cancellation ends it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services
{
    public sealed class CentraleAggregationService : BackgroundService
    {
        private readonly CentraleAggregator _aggregator;
        private readonly CentraleOptions _options;
        private readonly IStatsProgressReporter _reporter;

        public CentraleAggregationService(CentraleAggregator aggregator, CentraleOptions options,
            IStatsProgressReporter reporter)
        {
            _aggregator = aggregator;
            _options = options;
            _reporter = reporter;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // A bootstrap failure is reported but does not stop the loop; cancellation during it
            // ends the service.
            try { await _aggregator.BootstrapIfEmptyAsync(stoppingToken); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { ReportError(ex); }

            // MinValue lets the first loop that falls in the nightly hour run a full pass.
            DateTime lastFullPass = DateTime.MinValue;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await _aggregator.DrainOnceAsync(stoppingToken);

                    var now = DateTime.Now;
                    // The date test allows one pass per day: with hour 2 and a 30-second interval,
                    // the drain at 02:00:10 runs it and sets lastFullPass, and the one at 02:00:40
                    // is skipped because the date is the same.
                    if (now.Hour == _options.NightlyFullPassHour && now.Date > lastFullPass.Date)
                    {
                        await _aggregator.FullPassAsync(stoppingToken);
                        lastFullPass = now;
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { ReportError(ex); }

                // Passing stoppingToken lets shutdown cut the wait short instead of waiting out
                // the interval.
                try { await Task.Delay(TimeSpan.FromSeconds(_options.DrainIntervalSeconds), stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Sends an Idle-phase event marked as an error, carrying only the exception message.
        /// </summary>
        private void ReportError(Exception ex) =>
            _reporter.Report(new StatsProgressEventArgs { Phase = StatsPhase.Idle, HasError = true, ErrorMessage = ex.Message });
    }
}
