/*
 * Gathers order-related product data in batched reads: wholesaler promotions not yet expired, a
 * twelve-month series of average ordered quantities for one product, and DCI codes for order
 * lines. The first two methods each open and dispose their own context from _dbContextFactory.
 * ResolveDciCodesForLignesAsync instead uses the context its caller passes in and writes the codes
 * onto the lines it receives.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using System.Diagnostics;
using DCI = DalvoNo.Models.SyncMirror.DCI;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    public partial class CommandeRepository : Repository<CommandeSet, Guid>
    {
        /// <summary>
        /// Charge les promos non expirées (DateFin nulle ou >= aujourd'hui) pour plusieurs produits en lot.
        /// Optimisation : remplace N×SELECT par 1 requête en lot.
        /// </summary>
        private async Task<Dictionary<Guid, List<PromotionGrossisteSet>>> ChargerPromosActivesParProduitAsync(
            IReadOnlyCollection<Guid> produitIds, CancellationToken ct)
        {
            // Null or empty input returns an empty dictionary, and products with no active
            // promotion get no key, so callers must check for missing keys.
            var resultat = new Dictionary<Guid, List<PromotionGrossisteSet>>();
            if (produitIds == null || produitIds.Count == 0) return resultat;
            await using var context = _dbContextFactory();
            // Local date at midnight, so a promotion whose DateFin falls at any time today still
            // counts as active.
            var aujourdhui = DateTime.Now.Date;
            // Chunk à 1000 pour rester sous le seuil PostgreSQL des 32K paramètres
            foreach (var batch in produitIds.Distinct().Chunk(1000))
            {
                var lot = batch.ToList();
                var promos = await context.Set<PromotionGrossisteSet>().AsNoTracking()
                    .Where(p => lot.Contains(p.ProduitId)
                             && (p.DateFin == null || p.DateFin >= aujourdhui))
                    .ToListAsync(ct);
                // Distinct before chunking puts each product in only one batch, so this indexer
                // assignment never overwrites an earlier batch's list.
                foreach (var grp in promos.GroupBy(p => p.ProduitId))
                    resultat[grp.Key] = grp.ToList();
            }
            return resultat;
        }

        /// <summary>
        /// Charge le rotation-saison d'un produit en 1 SELECT agrégé par mois × mois précédent.
        /// </summary>
        public async Task<List<RotationSaisonEntry>> GetRotationSaisonniereAsync(Guid produitId, CancellationToken ct = default)
        {
            try
            {
                await using var context = _dbContextFactory();
                // With LIMIT 12, looking back 13 months still yields up to twelve month keys even
                // when the oldest month in the window is only partly covered.
                var since = DateTime.Today.AddMonths(-13);
                // For each order and product, DISTINCT ON keeps only the newest BonCommande_QV row
                // by CREATION_DATE. Each average uses the joined row's QUANTITE and falls back to
                // that newest quantity when it is null. The DATE_RECEPTION filter also drops rows
                // the LEFT JOIN left unmatched.
                var sql = @"SELECT MONTH_KEY, QTE_MOY FROM (
                    SELECT TO_CHAR(r.DATE_RECEPTION, 'YYYY-MM') AS MONTH_KEY, AVG(COALESCE(r.QUANTITE, pq.QUANTITE)) AS QTE_MOY
                    FROM (
                        SELECT DISTINCT ON (BC_ID, PRODUIT_ID) BC_ID, PRODUIT_ID, QUANTITE
                        FROM BonCommande_QV
                        ORDER BY BC_ID, PRODUIT_ID, CREATION_DATE DESC
                    ) pq
                    LEFT JOIN BonCommande_row r ON r.BC_ID = pq.BC_ID AND r.PRODUIT_ID = pq.PRODUIT_ID AND r.OFFSET_INDEX = 14
                    WHERE pq.PRODUIT_ID = @p AND pq.QUANTITE > 0 AND r.DATE_RECEPTION >= @since
                    GROUP BY TO_CHAR(r.DATE_RECEPTION, 'YYYY-MM')
                ) q ORDER BY MONTH_KEY DESC LIMIT 12";
                var pP = new NpgsqlParameter("@p", produitId);
                var pS = new NpgsqlParameter("@since", since);

                // The columns map onto RotationRaw by name, so the SQL aliases must stay MONTH_KEY
                // and QTE_MOY.
                var raw = await context.Database.SqlQueryRaw<RotationRaw>(sql, pP, pS).ToListAsync(ct);
                return raw.Select(r => new RotationSaisonEntry
                {
                    Mois = r.MONTH_KEY,
                    QuantiteMoyenne = (int)Math.Round(r.QTE_MOY)
                })
                .OrderBy(r => r.Mois)
                .ToList();
            }
            catch (Exception ex)
            {
                // Failures appear only in debug output, so an empty list can mean either no data
                // or an error.
                Debug.WriteLine($"[CommandeRepository] GetRotationSaisonniereAsync Error: {ex.Message}");
                return new List<RotationSaisonEntry>();
            }
        }

        private record RotationRaw(string MONTH_KEY, decimal QTE_MOY);

        /// <summary>
        /// Résout les CodeDci pour une liste de LigneCommandeSet en batch.
        /// </summary>
        public async Task ResolveDciCodesForLignesAsync(IReadOnlyList<LigneCommandeSet> lignes, DbContext context, CancellationToken ct = default)
        {
            if (lignes.Count == 0) return;
            var ids = lignes.Select(l => l.ProduitId).ToList();
            var dciDict = await context.Set<SPMedicament>()
                .AsNoTracking()
                .Where(m => ids.Contains(m.Id) && m.DCIId != 0)
                .Join(context.Set<DCI>().AsNoTracking(),
                      m => m.DCIId,
                      d => d.Id,
                      (m, d) => new { m.Id, d.Code })
                .ToDictionaryAsync(x => x.Id, x => x.Code, ct);
            foreach (var l in lignes)
            {
                // Lines whose product has no DCI, or a DCIId of 0, keep their current CodeDci.
                if (dciDict.TryGetValue(l.ProduitId, out var code))
                    l.CodeDci = code;
            }
        }
    }
}
