/*
 * Drains the stats recompute queue in batches. DrainOnceAsync reads the oldest queued rows and
 * rebuilds the ProduitStats rows of their products with RecomputeBatchAsync. It then deletes the
 * handled rows and reports progress, and each step opens its own context from _factory. The
 * recompute turns 90 days of stock transactions, the current stock and the last supplier purchase
 * into sales counts, velocity, coverage and a suggested order quantity.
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
        /// <summary>
        /// Recalcule les produits de la file (DrainBatchSize lignes, les plus anciennes d'abord),
        /// puis retire de la file les lignes traitées.
        /// </summary>
        public async Task DrainOnceAsync(CancellationToken ct)
        {
            List<StatsRecomputeQueue> lot;
            // This context serves only to read the batch and is disposed before the long
            // recompute.
            await using (var ctx = _factory())
            {
                lot = await ctx.StatsRecomputeQueue.AsNoTracking()
                    .OrderBy(q => q.Id).Take(_options.DrainBatchSize).ToListAsync(ct);
            }
            // An empty queue returns without any progress report.
            if (lot.Count == 0) return;

            _reporter.Report(new StatsProgressEventArgs { Phase = StatsPhase.Draining, Pending = lot.Count });
            // Several queue rows for one product lead to a single recompute.
            var ids = lot.Select(q => q.ProduitId).Distinct().ToList();
            await RecomputeBatchAsync(ids, ct);

            int pending;
            await using (var ctx = _factory())
            {
                var maxId = lot.Max(q => q.Id);
                // All rows up to the batch's highest Id for the recomputed products are deleted.
                // Rows queued for them during the recompute have higher Ids and stay, so those
                // products are recomputed on the next drain.
                await ctx.StatsRecomputeQueue.Where(q => q.Id <= maxId && ids.Contains(q.ProduitId)).ExecuteDeleteAsync(ct);
                pending = await ctx.StatsRecomputeQueue.CountAsync(ct);
            }
            _reporter.Report(new StatsProgressEventArgs { Phase = StatsPhase.Idle, Processed = ids.Count, Pending = pending });
        }

        /// <summary>
        /// Recalcule la ligne ProduitStats de chaque produit : ventes nettes sur 7/30/90 jours,
        /// stock, vitesse, couverture, point de commande, quantité suggérée et dernier achat.
        /// </summary>
        private async Task RecomputeBatchAsync(List<Guid> produitIds, CancellationToken ct)
        {
            await using var ctx = _factory();
            // ServerClock gives the cutoffs for the 90-, 30- and 7-day windows, and the 30- and
            // 7-day sums are taken from the 90-day rows.
            DateTime j90 = ServerClock(90), j30 = ServerClock(30), j7 = ServerClock(7);

            // Sales are stored negative and returns positive, so the sold units are the negated sum.
            var ventes = await ctx.Set<StockTransaction>().AsNoTracking()
                .Where(t => SaleTypes.Contains(t.StockTransactionType) && t.LastModified >= j90
                            && produitIds.Contains(t.LigneEntreeSet.ProduitId))
                .Select(t => new { t.LigneEntreeSet.ProduitId, t.Qte, t.LastModified })
                .ToListAsync(ct);
            // A product without sales gets an empty sequence from the lookup, which makes its sums
            // zero.
            var ventesParProduit = ventes.ToLookup(v => v.ProduitId);

            // Stock is summed over all lots of a product, and a negative total is clamped to zero
            // further down.
            var stocks = await ctx.Set<StockSet>().AsNoTracking()
                .Where(s => produitIds.Contains(s.LigneEntreeSet.ProduitId))
                .GroupBy(s => s.LigneEntreeSet.ProduitId)
                .Select(g => new { ProduitId = g.Key, Qte = g.Sum(s => s.Qte) })
                .ToDictionaryAsync(s => s.ProduitId, s => s.Qte, ct);

            var achats = await ctx.Set<LigneEntreeSet>().AsNoTracking()
                .Where(l => produitIds.Contains(l.ProduitId) && l.Entree is EntreeFournisseurSet)
                .Select(l => new { l.ProduitId, l.PrixAchatTtc, ((EntreeFournisseurSet)l.Entree).FournisseurId, l.Entree.DateEntree, l.Id })
                .ToListAsync(ct);
            // The last purchase is the latest entry date, with the highest Id breaking ties within
            // a day.
            var dernierAchat = achats.GroupBy(a => a.ProduitId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.DateEntree).ThenByDescending(a => a.Id).First());

            // Existing rows are loaded tracked, so setting their fields is enough for
            // SaveChangesAsync.
            var existants = await ctx.ProduitStats.Where(s => produitIds.Contains(s.ProduitId)).ToDictionaryAsync(s => s.ProduitId, ct);
            // Queued ids that no longer exist in Produits are skipped, yet their queue rows are
            // still deleted afterwards.
            var connus = await ctx.Produits.Where(p => produitIds.Contains(p.Id)).Select(p => p.Id).ToListAsync(ct);

            foreach (var id in connus)
            {
                if (!existants.TryGetValue(id, out var s))
                {
                    s = new ProduitStats { ProduitId = id };
                    ctx.ProduitStats.Add(s);
                }
                var v = ventesParProduit[id].ToList();
                // Example: sales of -3 and -2 plus a return of +1 sum to -4, so 4 units were sold.
                s.UnitesVendues90J = -v.Sum(x => x.Qte);
                s.UnitesVendues30J = -v.Where(x => x.LastModified >= j30).Sum(x => x.Qte);
                s.UnitesVendues7J = -v.Where(x => x.LastModified >= j7).Sum(x => x.Qte);
                // Example: 14 units in 7 days gives 2 per day. A negative net, with more returns
                // than sales, counts as zero.
                s.MoyenneJournaliere7J = Math.Max(s.UnitesVendues7J, 0m) / 7m;
                s.MoyenneJournaliere30J = Math.Max(s.UnitesVendues30J, 0m) / 30m;
                s.Velocite = _velocity.Calculer(s.MoyenneJournaliere7J, s.MoyenneJournaliere30J);
                // Only sales count here, not returns, and only within 90 days, so the value is
                // null when there was none.
                s.DerniereVente = v.Where(x => x.Qte < 0).Select(x => (DateTime?)x.LastModified).Max();
                s.QteStockSnapshot = Math.Max(stocks.GetValueOrDefault(id), 0m);
                // Example: stock 20 at velocity 2 gives 10 days of cover, and the cover is 0 when
                // velocity is 0.
                s.JoursDeCouverture = s.Velocite > 0m ? s.QteStockSnapshot / s.Velocite : 0m;
                s.PointDeReapprovisionnement = s.Velocite * _options.CouvertureViseeJours;
                // Example: velocity 2 with a CouvertureViseeJours of 15 gives 30. A
                // FacteurSaisonnier of 1.2 makes that 36, minus a stock of 20 is 16, rounded up
                // and never below zero. FacteurSaisonnier is read from the row and not changed
                // here.
                s.QteSuggere = Math.Max(0m, Math.Ceiling(s.PointDeReapprovisionnement * s.FacteurSaisonnier - s.QteStockSnapshot));
                // Without a supplier purchase, the previous price and supplier on the row are
                // kept.
                if (dernierAchat.TryGetValue(id, out var a))
                {
                    s.DernierPrixAchat = a.PrixAchatTtc;
                    s.DernierFournisseurId = a.FournisseurId;
                }
                s.LastComputed = DateTime.Now;
            }
            // All products of the batch are written in one save.
            await ctx.SaveChangesAsync(ct);
        }
    }
}
