/*
 * Looks up, in bulk, the manufacturer id and name for given product ids by joining medicine and
 * parapharmacy rows to the mirrored manufacturer table, and loads the positive minimum margin of
 * each product. Each method opens its own context from the factory and reads without change
 * tracking.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    // Map produitId → FabricantId + FabricantNom (SPMedicament ∪ ParapharmacieSet) en bulk.
    public async Task<Dictionary<Guid, (int LaboratoireId, string Nom)>> GetLaboratoiresAsync(
        IReadOnlyCollection<Guid> produitIds, CancellationToken ct = default)
    {
        var result = new Dictionary<Guid, (int, string)>();
        // Null or empty input returns an empty map before any context is opened.
        if (produitIds is null || produitIds.Count == 0) return result;

        using var db = _dbContextFactory();

        // Distinct drops duplicate ids, and Chunk caps each query's id list at 1000; for example,
        // 2500 ids run as batches of 1000, 1000 and 500.
        foreach (var batch in produitIds.Distinct().Chunk(1000))
        {
            var lot = batch.ToList();

            // SPMedicament : medic.FabricantId → SyncMirror.Fabricant.Nom
            var medocs = await db.Set<SPMedicament>().AsNoTracking()
                .Where(m => lot.Contains(m.Id) && m.FabricantId != null)
                .Join(db.Set<DalvoNo.Models.SyncMirror.Fabricant>().AsNoTracking(),
                      m => m.FabricantId, f => f.Id,
                      (m, f) => new { m.Id, FabId = f.Id, f.Nom })
                .ToListAsync(ct);

            // ParapharmacieSet : parapharm.FabricantId → SyncMirror.Fabricant.Nom
            var paras = await db.Set<ParapharmacieSet>().AsNoTracking()
                .Where(p => lot.Contains(p.Id) && p.FabricantId != null)
                .Join(db.Set<DalvoNo.Models.SyncMirror.Fabricant>().AsNoTracking(),
                      p => p.FabricantId, f => f.Id,
                      (p, f) => new { p.Id, FabId = f.Id, f.Nom })
                .ToListAsync(ct);

            // Products whose FabricantId is null or has no matching manufacturer stay absent. If
            // an id appears in both sets, the parapharmacy entry overwrites the medicine one
            // because it comes later.
            foreach (var e in medocs.Concat(paras))
                result[e.Id] = (e.FabId, e.Nom);
        }

        return result;
    }
    public async Task<Dictionary<Guid, decimal>> GetMargesMinimumsAsync(
        CancellationToken ct = default)
    {
        using var db = _dbContextFactory();
        // Products with a margin of zero or less are left out. A ProduitId repeated among the
        // remaining rows makes ToDictionaryAsync throw.
        return await db.Set<MargeMinimumProduitSet>()
            .AsNoTracking()
            .Where(m => m.MargeMinimum > 0)
            .ToDictionaryAsync(m => m.ProduitId, m => m.MargeMinimum, ct);
    }
}
