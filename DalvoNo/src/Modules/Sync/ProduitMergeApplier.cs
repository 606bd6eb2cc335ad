using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sync;

public sealed partial class ProduitMergeApplier
{
    private readonly Func<AppDbContext> _dbFactory;

    public ProduitMergeApplier(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>
    /// Applique chaque fusion visible dans la base locale et pas encore appliquée. Idempotent
    /// (bookkeeping), sans effet quand il n'y a rien à dédoublonner ce jour-là.
    /// </summary>
    public async Task ApplyPendingAsync()
    {
        // One context for the whole pass: undo, apply and repair all share it.
        await using var context = _dbFactory();

        // D'abord défaire l'application de toute fusion que le serveur a annulée depuis.
        await AnnulerFusionsRetireesAsync(context);

        // Loaded once before the loop; merges applied during this pass are not re-added, and the
        // loop skips duplicate ids only through this snapshot.
        var applied = await context.Set<ProduitMergeApplied>()
            .AsNoTracking().Select(a => a.MergeId).ToListAsync();
        var appliedSet = applied.ToHashSet();

        // Oldest first, so an earlier merge is applied before a later one that may build on its
        // winner. Withdrawn merges are excluded.
        var merges = await context.Set<ProduitMergeSet>()
            .AsNoTracking().Where(m => !m.IsDeleted).OrderBy(m => m.MergedAtUtc).ToListAsync();
        foreach (var merge in merges)
        {
            if (appliedSet.Contains(merge.Id)) continue;
            // Gagnant absent de cette base (la réplication peut les servir dans n'importe
            // quel ordre) : on retentera au prochain passage.
            if (!await context.Set<ProduitSet>().AnyAsync(p => p.Id == merge.WinnerProduitId)) continue;

            await AppliquerUneAsync(context, merge);
        }

        // Rattraper les lots déjà rangés sur un produit fusionné : idempotent.
        await ReparationLotsPerdantsFusion.ReparerAsync(context);
    }
}
