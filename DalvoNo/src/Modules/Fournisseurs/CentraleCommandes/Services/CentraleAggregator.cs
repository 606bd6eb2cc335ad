/*
 * Rebuilds per-product statistics. A full pass walks every product id in order, in chunks of
 * FullPassChunkSize, hands each chunk to RecomputeBatchAsync and reports the running count. When
 * the walk ends it empties StatsRecomputeQueue and reports Idle. BootstrapIfEmptyAsync runs a full
 * pass only when ProduitStats has no rows. Each database access opens its own context from the
 * factory and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services
{
    public sealed partial class CentraleAggregator
    {
        private readonly Func<AppDbContext> _factory;
        private readonly CentraleOptions _options;
        private readonly IVelocityCalculator _velocity;
        private readonly IStatsProgressReporter _reporter;

        /// <summary>
        /// The four sale and return transaction types, kept in one shared static array.
        /// </summary>
        private static readonly StockTransactionType[] SaleTypes = new[]
        {
            StockTransactionType.VENTE_LIBRE, StockTransactionType.VENTE_CHIFA,
            StockTransactionType.RETOUR_LIBRE, StockTransactionType.RETOUR_CHIFA
        };

        public CentraleAggregator(Func<AppDbContext> factory, CentraleOptions options,
            IVelocityCalculator velocity, IStatsProgressReporter reporter)
        {
            _factory = factory;
            _options = options;
            _velocity = velocity;
            _reporter = reporter;
        }

        public async Task BootstrapIfEmptyAsync(CancellationToken ct)
        {
            await using var ctx = _factory();
            // Any existing stats row skips the bootstrap pass.
            if (!await ctx.ProduitStats.AnyAsync(ct))
                await FullPassAsync(ct);
        }

        public async Task FullPassAsync(CancellationToken ct)
        {
            _reporter.Report(new StatsProgressEventArgs { Phase = StatsPhase.FullPass });
            int offset = 0;
            int total = 0;
            // Paging by Skip over ids sorted by Id: with 4500 products and chunks of 2000, the
            // pages hold 2000, 2000 and 500 ids, then an empty page ends the loop with total 4500.
            while (!ct.IsCancellationRequested)
            {
                List<Guid> chunk;
                // The read context is disposed before the batch is recomputed, so no context stays
                // open across a chunk.
                await using (var ctx = _factory())
                {
                    chunk = await ctx.Produits.AsNoTracking()
                        .OrderBy(p => p.Id)
                        .Select(p => p.Id)
                        .Skip(offset)
                        .Take(_options.FullPassChunkSize)
                        .ToListAsync(ct);
                }
                if (chunk.Count == 0) break;

                await RecomputeBatchAsync(chunk, ct);
                offset += chunk.Count;
                total += chunk.Count;
                _reporter.Report(new StatsProgressEventArgs { Phase = StatsPhase.FullPass, Processed = total });
            }

            await using (var ctx = _factory())
            {
                // Queued entries are deleted in one set-based statement once the walk has
                // finished.
                await ctx.StatsRecomputeQueue.ExecuteDeleteAsync(ct);
            }
            _reporter.Report(new StatsProgressEventArgs { Phase = StatsPhase.Idle, Processed = total });
        }

        /// <summary>
        /// Shifts local DateTime.Now back by daysAgo days and marks its Kind as Utc without
        /// converting the clock value.
        /// </summary>
        private static System.DateTime ServerClock(int daysAgo) =>
            DateTime.SpecifyKind(DateTime.Now.AddDays(-daysAgo), DateTimeKind.Utc);
    }
}
