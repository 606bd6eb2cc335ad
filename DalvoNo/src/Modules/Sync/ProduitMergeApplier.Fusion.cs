using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Sync;

/// <summary>
/// Les deux pas de <see cref="ProduitMergeApplier.ApplyPendingAsync"/> écrits d'après lui : une
/// fusion est appliquée en la notant dans <see cref="ProduitMergeApplied"/> (le déplacement des lots
/// du perdant vers le gagnant est fait ensuite par <see cref="ReparationLotsPerdantsFusion"/>), et
/// une fusion retirée par le serveur est défaite en réactivant le perdant et en effaçant la note.
/// </summary>
public sealed partial class ProduitMergeApplier
{
    private static async Task AppliquerUneAsync(AppDbContext context, ProduitMergeSet merge)
    {
        context.Set<ProduitMergeApplied>().Add(new ProduitMergeApplied { MergeId = merge.Id, AppliedAtUtc = DateTime.UtcNow });
        await context.SaveChangesAsync();
    }

    private static async Task AnnulerFusionsRetireesAsync(AppDbContext context)
    {
        var retirees = await (from a in context.Set<ProduitMergeApplied>()
                              join m in context.Set<ProduitMergeSet>() on a.MergeId equals m.Id
                              where m.IsDeleted
                              select new { Applied = a, m.LoserProduitId }).ToListAsync();
        if (retirees.Count == 0) return;

        foreach (var r in retirees)
        {
            var perdant = await context.Set<ProduitSet>().FirstOrDefaultAsync(p => p.Id == r.LoserProduitId);
            if (perdant is not null)
            {
                perdant.IsDeleted = false;
                perdant.Actif = true;
            }
            context.Set<ProduitMergeApplied>().Remove(r.Applied);
        }
        await context.SaveChangesAsync();
    }
}
