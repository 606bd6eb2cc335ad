/*
 * Reads and updates products and their related rows through Entity Framework Core. It toggles
 * product flags and reads and upserts the storefront state held in VitrineProduitSet. It lists
 * merge candidates and folds one-to-one rows from one product into another, and loads light
 * product records for matching OCR imports. It also pages the product list and stock movements,
 * lists a product's buyers and exports a CSV of names. Each method creates its own context from
 * the factory and disposes it before returning, so no tracked state carries over between calls.
 * Flag changes go through raw SQL, while storefront changes go through tracked entities and
 * SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.Win32;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DalvoNo.Modules.Produits
{
    public partial class ProduitsRepository : Repository<ProduitSet, Guid>
    {
        /// <summary>
        /// Sets the active flag with one raw SQL UPDATE and stamps semaj_le with local time. This
        /// bypasses change tracking, so no entity is loaded first. An unknown id matches no row and
        /// raises no error, because the affected-row count is discarded.
        /// </summary>
        public async Task SetActifAsync(Guid id, bool actif)
        {
            using var context = _dbContextFactory();
            await context.Database.ExecuteSqlRawAsync(
                "UPDATE produit SET actif = {0}, semaj_le = {1} WHERE id = {2} RETURNING id",
                actif, DateTime.Now, id);
        }

        /// <summary>
        /// Same raw-SQL pattern as SetActifAsync, applied to the flag that allows manual quantity
        /// edits; semaj_le is stamped in the same statement.
        /// </summary>
        public async Task SetQteModifiableManuellementAsync(Guid id, bool autorise)
        {
            using var context = _dbContextFactory();
            await context.Database.ExecuteSqlRawAsync(
                "UPDATE produit SET qtemodifiable_manuellement = {0}, semaj_le = {1} WHERE id = {2} RETURNING id",
                autorise, DateTime.Now, id);
        }

        // Produits dont l'utilisateur peut modifier la quantité manuellement.
        // (id, nom) — pas de TPH expansion nécessaire : juste un Set minimal projeté.
        public async Task<List<(Guid Id, string NomCommercial)>> GetProduitsQteManuelleAsync()
        {
            using var context = _dbContextFactory();
            var list = await context.Set<ProduitSet>()
                .AsNoTracking()
                .Where(p => p.QteModifiableManuellement)
                .OrderBy(p => p.NomCommercial)
                .Select(p => new { p.Id, p.NomCommercial })
                .ToListAsync();
            // Tuple literals are not allowed inside expression trees, so rows are projected to an
            // anonymous type in SQL and turned into tuples in memory.
            return list.Select(l => (l.Id, l.NomCommercial)).ToList();
        }

        #region Vitrine

        /// <summary>
        /// Etat vitrine (publie, prixEnLigne) pour plusieurs produits en une requete.
        /// Les produits sans ligne VitrineProduitSet sont absents du dictionnaire.
        /// </summary>
        public async Task<Dictionary<Guid, (bool Publie, decimal? PrixEnLigne)>> GetVitrineStatesAsync(IEnumerable<Guid> produitIds)
        {
            // Reuses the input when it is already a collection, so the sequence is not enumerated
            // twice (once for Count, once for the query).
            var ids = produitIds as ICollection<Guid> ?? produitIds.ToList();
            // An empty id list returns an empty dictionary without touching the database.
            if (ids.Count == 0) return new Dictionary<Guid, (bool, decimal?)>();
            using var context = _dbContextFactory();
            var rows = await context.Set<VitrineProduitSet>()
                .AsNoTracking()
                .Where(v => ids.Contains(v.ProduitId))
                .Select(v => new { v.ProduitId, v.Publie, v.PrixEnLigne })
                .ToListAsync();
            // ToDictionary throws if two storefront rows share a ProduitId, so this relies on
            // there being at most one row per product.
            return rows.ToDictionary(v => v.ProduitId, v => (v.Publie, (decimal?)v.PrixEnLigne));
        }

        /// <summary>IDs des produits actuellement publies sur la vitrine.</summary>
        public async Task<List<Guid>> GetProduitIdsPubliesAsync()
        {
            using var context = _dbContextFactory();
            return await context.Set<VitrineProduitSet>()
                .AsNoTracking()
                .Where(v => v.Publie)
                .Select(v => v.ProduitId)
                .ToListAsync();
        }

        /// <summary>Upsert du flag publie + prix en ligne optionnel.</summary>
        public async Task SetVitrineAsync(Guid produitId, bool publie, decimal? prixEnLigne)
        {
            using var context = _dbContextFactory();
            var now = DateTime.Now;
            // Loaded with tracking so that edits to an existing row are saved by SaveChangesAsync
            // below.
            var row = await context.Set<VitrineProduitSet>().FirstOrDefaultAsync(v => v.ProduitId == produitId);
            if (row is null)
            {
                context.Set<VitrineProduitSet>().Add(new VitrineProduitSet
                {
                    ProduitId = produitId,
                    Publie = publie,
                    PrixEnLigne = prixEnLigne,
                    PublieLe = publie ? now : null,
                    ModifieLe = now
                });
            }
            else
            {
                row.Publie = publie;
                row.PrixEnLigne = prixEnLigne;
                // An existing PublieLe is kept through unpublish and republish; for example,
                // publishing, unpublishing, then publishing again leaves the first date in place.
                if (publie && row.PublieLe is null) row.PublieLe = now;
                row.ModifieLe = now;
            }
            // A single SaveChangesAsync persists either the insert or the update.
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Coche/decoche en masse. Upsert : les lignes existantes sont update, les autres creees.
        /// </summary>
        public async Task SetVitrinePublieBulkAsync(IEnumerable<Guid> produitIds, bool publie)
        {
            var ids = produitIds as ICollection<Guid> ?? produitIds.ToList();
            if (ids.Count == 0) return;
            using var context = _dbContextFactory();
            var now = DateTime.Now;
            // One query loads all existing rows for the batch, tracked, instead of one lookup per
            // product.
            var existants = await context.Set<VitrineProduitSet>()
                .Where(v => ids.Contains(v.ProduitId))
                .ToListAsync();
            foreach (var row in existants)
            {
                // Only the published flag and dates change here; an existing PrixEnLigne is left
                // as it was.
                row.Publie = publie;
                if (publie && row.PublieLe is null) row.PublieLe = now;
                row.ModifieLe = now;
            }
            var existantsIds = existants.Select(v => v.ProduitId).ToHashSet();
            // Ids without a storefront row get a new one with no online price. Given ids {A, B, C}
            // where only B has a row, B is updated and A and C are inserted.
            foreach (var id in ids.Where(id => !existantsIds.Contains(id)))
            {
                context.Set<VitrineProduitSet>().Add(new VitrineProduitSet
                {
                    ProduitId = id,
                    Publie = publie,
                    PublieLe = publie ? now : null,
                    ModifieLe = now
                });
            }
            // All updates and inserts of the batch are saved in one call.
            await context.SaveChangesAsync();
        }

        #endregion

        #region Fusion locale

        /// <summary>
        /// Retourne les produits non supprimés (médicaments + parapharmacie + ingrédients) pour le picker
        /// de fusion.
        /// </summary>
        public async Task<List<ProduitMergeRow>> GetMergeCandidatesAsync()
        {
            using var context = _dbContextFactory();
            // Soft-deleted products are excluded, but inactive ones are kept and carry their Actif
            // flag in the row.
            var list = await context.Set<ProduitSet>()
                .AsNoTracking()
                .Where(p => !p.IsDeleted)
                .OrderBy(p => p.NomCommercial)
                .Select(p => new ProduitMergeRow(
                    p.Id,
                    p.NomCommercial,
                    p is SPMedicament ? "Médicament" : (p is ParapharmacieSet ? "Parapharmacie" : "Ingrédient"),
                    p is SPMedicament ? ((SPMedicament)p).Fabricant.Nom
                    : p is ParapharmacieSet ? ((ParapharmacieSet)p).Fabricant.Nom
                    : ((IngredientPreparationSet)p).FabricantNav.Nom,
                    p.QteStock,
                    p.Actif,
                    p is SPMedicament ? ((SPMedicament)p).CodeCNAS : null,
                    p is SPMedicament ? ((SPMedicament)p).TarifRef
                    : p is ParapharmacieSet ? ((ParapharmacieSet)p).PrixReference
                    : (decimal?)null))
                .ToListAsync();
            return list;
        }

        /// <summary>
        /// Moves the dim_produit row of the loser product to the winner during a merge. If the
        /// loser has no row, nothing happens. If only the loser has one, it is re-pointed to the
        /// winner. If both have one, the loser's row is deleted and the winner's row is kept
        /// unchanged.
        /// </summary>
        private static async Task FoldOneToOneDimProduitAsync(DbContext context, Guid loser, Guid winner)
        {
            // SELECT 1 aliased as "Value" lets SqlQueryRaw<int> map a scalar, and AnyAsync only
            // asks whether a row exists.
            var hasPerdant = await context.Database.SqlQueryRaw<int>(
                "SELECT 1 AS \"Value\" FROM dim_produit WHERE produit_id = {0}", loser).AnyAsync();
            if (!hasPerdant) return;
            var hasGagnant = await context.Database.SqlQueryRaw<int>(
                "SELECT 1 AS \"Value\" FROM dim_produit WHERE produit_id = {0}", winner).AnyAsync();
            if (!hasGagnant)
            {
                await context.Database.ExecuteSqlRawAsync(
                    "UPDATE dim_produit SET produit_id = {0} WHERE produit_id = {1}",
                    winner, loser);
                return;
            }
            // Reached only when both products have a row; keeping one row per product_id is why
            // the loser's row is dropped rather than reassigned.
            await context.Database.ExecuteSqlRawAsync("DELETE FROM dim_produit WHERE produit_id = {0}", loser);
        }

        /// <summary>
        /// Same three cases as FoldOneToOneDimProduitAsync, applied to produit_stats. When both
        /// products have statistics, the winner's are kept and the loser's are discarded, not added
        /// together.
        /// </summary>
        private static async Task FoldOneToOneProduitStatsAsync(DbContext context, Guid loser, Guid winner)
        {
            var hasPerdant = await context.Database.SqlQueryRaw<int>(
                "SELECT 1 AS \"Value\" FROM produit_stats WHERE produit_id = {0}", loser).AnyAsync();
            if (!hasPerdant) return;
            var hasGagnant = await context.Database.SqlQueryRaw<int>(
                "SELECT 1 AS \"Value\" FROM produit_stats WHERE produit_id = {0}", winner).AnyAsync();
            if (!hasGagnant)
            {
                await context.Database.ExecuteSqlRawAsync(
                    "UPDATE produit_stats SET produit_id = {0} WHERE produit_id = {1}",
                    winner, loser);
                return;
            }
            await context.Database.ExecuteSqlRawAsync(
                "DELETE FROM produit_stats WHERE produit_id = {0}", loser);
        }

        #endregion

        /// <summary>
        /// Synchronous id/name list for foreign-key pickers. It excludes soft-deleted products but
        /// keeps inactive ones.
        /// </summary>
        public List<ForeignKeyEntity<Guid>> GetProduits()
        {
            using var context = _dbContextFactory();

            var produits = (from p in context.Set<ProduitSet>()
                         where !p.IsDeleted
                         select new ForeignKeyEntity<Guid>
                         {
                             Id = p.Id,
                             Value = p.NomCommercial
                         });

            return produits.ToList();
        }

        #region Import
        /// <summary>
        /// The factory is handed to the base Repository; each method here calls it to create a
        /// short-lived context.
        /// </summary>
        public ProduitsRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
        {
        }

        /// <summary>
        /// Charge les ProduitLite pour matcher l'import OCR. Filtre IsDeleted côté repo :
        /// les soft-deletes ne doivent pas réapparaître en match. IsMedicament et IsParapharmacie
        /// sont déduits des médicaments et parapharmacies non supprimés.
        /// </summary>
        public async Task<List<DalvoNo.Modules.Stock.EntreesFournisseurs.Import.ProduitLite>> GetProduitLitesAsync()
        {
            using var context = _dbContextFactory();

            // Only active, non-deleted products can be matched; the two queries below supply
            // type-specific details keyed by the same id.
            var produits = await context.Set<ProduitSet>()
                .AsNoTracking()
                .Where(p => !p.IsDeleted && p.Actif)
                .Select(p => new { p.Id, p.NomCommercial, p.CodeBarre })
                .ToListAsync();

            // Keyed by id so each product looks up its medicament details in one step instead of
            // one query per product.
            var medicaments = await context.Set<SPMedicament>()
                .AsNoTracking()
                .Where(m => !m.IsDeleted)
                .Select(m => new { m.Id, m.NumeroEnregistrement, m.Dosage, m.Conditionnement })
                .ToDictionaryAsync(m => m.Id);

            var parapharmaciesIds = await context.Set<ParapharmacieSet>()
                .AsNoTracking()
                .Where(p => !p.IsDeleted)
                .Select(p => p.Id)
                .ToListAsync();

            // A hash set makes the parapharmacy membership test in the projection constant-time.
            var parapharmacies = parapharmaciesIds.ToHashSet();

            return produits.Select(p =>
            {
                // When the product is not a medicament, med stays null, which leaves the
                // registration number, dosage and packaging null and makes EstMedicament false.
                medicaments.TryGetValue(p.Id, out var med);
                return new DalvoNo.Modules.Stock.EntreesFournisseurs.Import.ProduitLite(
                    p.Id, p.NomCommercial,
                    med?.NumeroEnregistrement, p.CodeBarre,
                    med?.Dosage, med?.Conditionnement,
                    EstMedicament: med is not null,
                    EstParapharmacie: parapharmacies.Contains(p.Id));
            }).ToList();
        }

        #endregion

        #region Pagination

        public async Task<(List<ProduitDto> Items, int Total)> GetProduitsPagedAsync(
            int pageIndex, int pageSize, string? search, CancellationToken ct = default)
        {
            using var context = _dbContextFactory();

            // The three product kinds are projected to the same ProduitDto shape and concatenated,
            // so counting, filtering and paging run on a single SQL query. The Type label is fixed
            // per branch.
            var query = context.Set<SPMedicament>()
                .AsNoTracking()
                .Where(m => !m.IsDeleted)
                .Select(m => new ProduitDto
                {
                    Id            = m.Id,
                    NomCommercial = m.NomCommercial,
                    CodeBarre     = m.CodeBarre,
                    QteStock      = m.QteStock,
                    Type          = "Médicament"
                })
                .Concat(context.Set<ParapharmacieSet>()
                    .AsNoTracking()
                    .Where(p => !p.IsDeleted)
                    .Select(p => new ProduitDto
                    {
                        Id            = p.Id,
                        NomCommercial = p.NomCommercial,
                        CodeBarre     = p.CodeBarre,
                        QteStock      = p.QteStock,
                        Type          = "Parapharmacie"
                    }))
                .Concat(context.Set<IngredientPreparationSet>()
                    .AsNoTracking()
                    .Select(i => new ProduitDto
                    {
                        Id            = i.Id,
                        NomCommercial = i.NomCommercial,
                        CodeBarre     = i.CodeBarre,
                        QteStock      = i.QteStock,
                        Type          = "Ingrédient"
                    }));

            // A blank or whitespace search applies no filter. Otherwise a product matches when
            // either its name or its barcode contains the text.
            if (!string.IsNullOrWhiteSpace(search))
            {
                query = query.Where(p =>
                    (p.NomCommercial != null && p.NomCommercial.Contains(search)) ||
                    (p.CodeBarre != null && p.CodeBarre.Contains(search)));
            }

            // The total is counted after filtering and before paging, so it gives the number of
            // matching products across all pages.
            var total = await query.CountAsync(ct);

            // Ordering by Id after the name makes the order stable among equal names, so rows do
            // not shift between pages. pageIndex is 1-based: page 3 with pageSize 20 skips 40
            // rows.
            var items = await query
                .OrderBy(p => p.NomCommercial)
                .ThenBy(p => p.Id)
                .Skip((pageIndex - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync(ct);

            return (items, total);
        }

        public async Task<(List<MouvementDto> Items, bool HasNextPage)> GetProduitMouvementsPagedAsync(
            Guid productId, int skip, int take, string filter, CancellationToken ct = default)
        {
            // Each source fetches its limit most recent rows, one beyond the page end. For skip 20
            // and take 10, each fetches up to 31 rows. Any row among the first 31 of the merged
            // list is also among the first 31 of its own source, so the merged page is exact and
            // the extra row reveals whether a next page exists.
            var limit = skip + take + 1;

            // A DbContext does not support concurrent operations, so each of the two parallel
            // queries gets its own context.
            using var context1 = _dbContextFactory();
            // The filter "Sorties" skips entries and "Entrées" skips exits; any other value
            // queries both.
            var entreeTask = filter == "Sorties"
                ? Task.FromResult(new List<MouvementDto>())
                : context1.Set<LigneEntreeSet>()
                     .AsNoTracking()
                     .Where(le => le.ProduitId == productId)
                     .Select(le => new MouvementDto
                     {
                         Date       = le.Entree.DateEntree,
                         Type       = "Entrée",
                         Qte        = le.Qte,
                         Lot        = le.Lot,
                         Expiration = le.Expiration,
                         Prix       = le.Ppa
                     })
                     .OrderByDescending(le => le.Date)
                     .Take(limit)
                     .ToListAsync(ct);

            using var context2 = _dbContextFactory();
            var sortieTask = filter == "Entrées"
                ? Task.FromResult(new List<MouvementDto>())
                : context2.Set<LigneSortieSet>()
                     .AsNoTracking()
                     .Where(ls => ls.LigneEntreesSet.ProduitId == productId)
                     .Select(ls => new MouvementDto
                     {
                         Date       = ls.Sortie.Date,
                         Type       = ls.Qte < 0 ? "Retour" : "Vente",
                         Qte        = ls.Qte,
                         Lot        = ls.Lot,
                         Expiration = ls.Expiration,
                         Prix       = ls.PrixVente
                     })
                     .OrderByDescending(ls => ls.Date)
                     .Take(limit)
                     .ToListAsync(ct);

            // Both queries run concurrently; awaiting WhenAll first makes the Result reads below
            // non-blocking.
            await Task.WhenAll(entreeTask, sortieTask);

            // Rows from the two sources are merged by date in memory.
            var merged = entreeTask.Result.Concat(sortieTask.Result)
                                          .OrderByDescending(m => m.Date)
                                          .ToList();

            // A count beyond skip + take means at least one more row exists after this page.
            var hasNextPage = merged.Count > skip + take;
            return (merged.Skip(skip).Take(take).ToList(), hasNextPage);
        }

        public async Task<List<ClientAchatDto>> GetProduitClientsAsync(
            Guid productId, int take, CancellationToken ct = default)
        {
            using var context = _dbContextFactory();
            // The take clients who bought the product (sales to a named client), the most recent
            // buyer first. Returns with a negative Qte lower the client's totals.
            return await context.Set<LigneSortieSet>()
                .AsNoTracking()
                .Where(ls => ls.LigneEntreesSet.ProduitId == productId
                          && ls.Sortie is SortieVenteSetBase
                          && ((SortieVenteSetBase)ls.Sortie).ClientSetId != null)
                .GroupBy(ls => new
                {
                    ClientId  = ((SortieVenteSetBase)ls.Sortie).ClientSetId!.Value,
                    ((SortieVenteSetBase)ls.Sortie).ClientSet.Nom,
                    ((SortieVenteSetBase)ls.Sortie).ClientSet.Prenom,
                    ((SortieVenteSetBase)ls.Sortie).ClientSet.Telephone,
                })
                .Select(g => new ClientAchatDto
                {
                    ClientId     = g.Key.ClientId,
                    Nom          = g.Key.Nom,
                    Prenom       = g.Key.Prenom,
                    Telephone    = g.Key.Telephone,
                    TotalQte     = g.Sum(ls => ls.Qte),
                    TotalMontant = g.Sum(ls => ls.Qte * ls.PrixVente),
                    NbVentes     = g.Select(ls => ls.SortieId).Distinct().Count(),
                    DernierAchat = g.Max(ls => ls.Sortie.Date)
                })
                .OrderByDescending(c => c.DernierAchat)
                .Take(take)
                .ToListAsync(ct);
        }

        public async Task<string> GetListProduitsCSVForAIAsync()
        {
            using var context = _dbContextFactory();
            // Every row of the product set is listed, with no filter on IsDeleted or Actif.
            var produits = await context.Set<ProduitSet>()
                .AsNoTracking()
                .Select(p => new { p.Id, p.NomCommercial })
                .ToListAsync();
            var sb = new StringBuilder();
            sb.AppendLine("id,product_name");
            foreach (var p in produits)
            {
                // Embedded double quotes are doubled, in the usual CSV way, and a null name
                // becomes an empty quoted field. For example, A "B" is written as "A ""B""".
                var nom = p.NomCommercial?.Replace("\"", "\"\"") ?? "";
                sb.AppendLine($"{p.Id},\"{nom}\"");
            }
            return sb.ToString();
        }

        #endregion
    }
}
