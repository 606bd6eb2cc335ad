/*
 * Adds recompute requests to two queue tables and saves the context at once. Sortie ids go to
 * AnalyticsRecomputeQueue and entree ids go to AchatsRecomputeQueue, each stamped with the local
 * time.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Helpers pour enfiler des événements d'agrégation dans les files de recalcul des analytiques,
/// puis sauvegarder les changements du contexte.
/// </summary>
public static class MarqueursAnalytiques
{
    public static Task EnfilerSortiesAsync(DbContext context, IReadOnlyCollection<int> sortieIds, CancellationToken ct = default)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        // A null or empty list returns without calling SaveChangesAsync, so changes already
        // pending in the context are not saved by this call.
        if (sortieIds is null || sortieIds.Count == 0) return Task.CompletedTask;

        // Distinct removes duplicates only within this call; an id queued by an earlier call gets
        // a second row.
        context.Set<AnalyticsRecomputeQueue>().AddRange(
            sortieIds.Distinct().Select(id => new AnalyticsRecomputeQueue { SortieId = id, EnqueuedAt = DateTime.Now }));
        // SaveChangesAsync saves every pending change tracked by the context, not just the new
        // queue rows.
        return context.SaveChangesAsync(ct);
    }

    public static Task EnfilerEntreesAsync(DbContext context, IReadOnlyCollection<int> entreeIds, CancellationToken ct = default)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        if (entreeIds is null || entreeIds.Count == 0) return Task.CompletedTask;

        context.Set<AchatsRecomputeQueue>().AddRange(
            entreeIds.Distinct().Select(id => new AchatsRecomputeQueue { EntreeId = id, EnqueuedAt = DateTime.Now }));
        return context.SaveChangesAsync(ct);
    }
}
