/*
 * Estimates a daily sales rate per product from the same season a year earlier, and keeps the
 * products whose stock plus quantities on order fall short of the requested horizon. Sales are
 * read from two start dates one year back, one Gregorian and one Um Al-Qura, and merged by keeping
 * the larger rate. Stock and stats are then read in batches through a single database context.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    public partial class CommandeRepository : Repository<CommandeSet, Guid>
    {
        public async Task<Dictionary<Guid, (decimal qteJour, int joursHorizon)>> GetBesoinNetParProduitAsync(int horizonJours, CancellationToken ct = default)
        {
            // The sales window lasts at least 42 days, but the final coverage test uses
            // horizonJours itself.
            var jours = Math.Max(42, horizonJours); // 6 semaines mini
            var dateJour = DateTime.Now.Date;
            DateTime debutFenetre;
            // One Um Al-Qura year back follows the lunar-calendar seasons; if the calendar throws
            // for this date, 354 days back is used instead.
            try { debutFenetre = new System.Globalization.UmAlQuraCalendar().AddYears(dateJour, -1).Date; }
            catch { debutFenetre = dateJour.AddDays(-354); }

            var vend = new Dictionary<Guid, (decimal qteJour, int joursHorizon)>();
            foreach (var (produitId, qte, jour) in await VentesSurFenetreAsync(null, dateJour.AddYears(-1), jours, ct))
            {
                if (jour <= DelaiConstitutionSaisonJours)
                    vend[produitId] = (qte, jour);
            }
            foreach (var (produitId, qte, jour) in await VentesSurFenetreAsync(null, debutFenetre, jours, ct))
            {
                if (jour > DelaiConstitutionSaisonJours) continue;
                // A product found in both windows keeps the higher daily quantity, so 3 wins over
                // 2.
                if (!vend.TryGetValue(produitId, out var exist) || qte > exist.qteJour)
                    vend[produitId] = (qte, jour);
            }
            foreach (var restant in vend.Keys.Where(p => p == Guid.Empty).ToList())
                vend.Remove(restant);

            if (vend.Count == 0) return vend;

            using var context = _dbContextFactory();
            var enCours = await GetQtesEnCommandeAsync(context);

            var ids = vend.Keys.ToList();
            var stocks = new Dictionary<Guid, decimal>();
            // Ids go in batches of 1000 so each Contains list stays bounded. Inactive or deleted
            // products get no stock entry and count as 0 below.
            foreach (var chunk in ids.Chunk(1000))
            {
                var lot = chunk.ToList();
                var stockRows = await context.Set<ProduitSet>().AsNoTracking()
                    .Where(p => lot.Contains(p.Id) && !p.IsDeleted && p.Actif)
                    .Select(p => new { p.Id, p.QteStock })
                    .ToListAsync(ct);
                foreach (var s in stockRows) stocks[s.Id] = s.QteStock;
            }

            var recentes = new Dictionary<Guid, decimal>();
            foreach (var chunk in ids.Chunk(1000))
            {
                var lot = chunk.ToList();
                var recs = await context.Set<ProduitStats>().AsNoTracking()
                    .Where(s => lot.Contains(s.ProduitId))
                    .Select(s => new { s.ProduitId, s.Velocite })
                    .ToListAsync(ct);
                foreach (var r in recs) recentes[r.ProduitId] = r.Velocite;
            }

            // Example: horizon 30, daily 2.5, stock 40, on order 20 gives 60 < 75, so the product
            // is kept with its rate.
            return vend.Where(kv => (stocks.GetValueOrDefault(kv.Key) + enCours.GetValueOrDefault(kv.Key)) < horizonJours * kv.Value.qteJour)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
        }
    }
}
