/*
 * Computes two read-only figures for orders: today's ordered amount, summed from order lines, and,
 * per product, how many open pending sales list it as missing. Each method creates its own context
 * from _dbContextFactory and queries without change tracking.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    public partial class CommandeRepository : Repository<CommandeSet, Guid>
    {
        public async Task<decimal> GetMontantBonsDuJourAsync(CancellationToken ct = default)
        {
            using var db = _dbContextFactory();

            // Local midnight today, so every order dated from then onward counts, including later
            // dates.
            var debut = DateTime.Now.Date;

            // Source de vérité = LigneCommande.
            // On N'applique PAS EscompteNegocie ici.
            // On applique TypeBonus + RemiseSupplementaire + FacteurRemisePiece.
            var query = db.Set<LigneCommandeSet>().AsNoTracking()
                .Join(db.Set<CommandeSet>().AsNoTracking(),
                      l => l.CommandeId,
                      c => c.Id,
                      (l, c) => new { l, c })
                .Where(x => x.c.Date >= debut
                         && x.c.Statut != CommandeStatut.Annulee
                         && x.l.Disponibilite != DisponibiliteFournisseur.NON_DISPONIBLE)
                .Select(x => (decimal?)
                    (x.l.PrixTarif > 0
                        ? x.l.QteCommandee * x.l.PrixTarif
                          * (1m - (x.l.TypeBonus == 0 ? x.l.ValeurBonus : 0m))
                          * (1m - x.l.RemiseSupplementaire)
                          * x.l.FacteurRemisePiece
                        : x.l.QteCommandee * x.l.PrixAchat));

            // A line with a positive list price counts as qty × price × (1 − bonus when TypeBonus
            // is 0) × (1 − extra discount) × piece factor. For example, 2 × 10 × 0.9 × 0.95 × 1 =
            // 17.1. Any other line counts as qty × purchase price. The nullable cast makes an
            // empty set sum to null, which becomes 0.
            return await query.SumAsync(ct) ?? 0m;
        }

        public async Task<Dictionary<Guid, int>> GetNbInstancesParProduitAsync(
            IReadOnlyCollection<Guid> produitIds,
            CancellationToken ct = default)
        {
            var resultat = new Dictionary<Guid, int>();

            // Null or empty input returns an empty dictionary without touching the database.
            if (produitIds == null || produitIds.Count == 0)
            {
                return resultat;
            }

            using var db = _dbContextFactory();
            const int tailleLot = 1000; // sous la limite des paramètres SQL

            // Ids are de-duplicated and then split into batches of at most 1000, so 2500 ids make
            // batches of 1000, 1000 and 500. Products with no open instance get no key.
            foreach (var morceau in produitIds.Distinct().Chunk(tailleLot))
            {
                var lot = morceau.ToList();

                var lignes = await db.Set<ProduitsManquantsSet>().AsNoTracking()
                    .Where(m => lot.Contains(m.ProduitId))
                    .Join(db.Set<SortieVenteChifaSet>().AsNoTracking(),
                          m => m.SortieVenteId,
                          so => so.Id,
                          (m, so) => new { m, so })
                    .Where(x => x.so.IsInstance && !x.so.IsInstanceReglee)
                    .Select(x => new { x.m.ProduitId, x.m.SortieVenteId })
                    .ToListAsync(ct);

                foreach (var g in lignes.GroupBy(r => r.ProduitId))
                {
                    // Distinct sales are counted, so a product listed twice on one sale counts
                    // once.
                    resultat[g.Key] = g.Select(r => r.SortieVenteId).Distinct().Count();
                }
            }

            return resultat;
        }
    }
}
