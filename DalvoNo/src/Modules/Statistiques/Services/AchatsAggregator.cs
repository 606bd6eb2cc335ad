/*
 * Rebuilds purchase facts and their per-day, per-supplier totals from supplier receipts and credit
 * notes. BootstrapIfEmptyAsync runs a full pass only while FaitAchats has no rows. DrainOnceAsync
 * takes the oldest queued entry ids and recalculates only those entries and the days they touch.
 * FullPassAsync rebuilds every entry in chunks and then every aggregate. Each write runs inside a
 * transaction that first calls AnalyticsVerrou.PrendreAsync, and an entry's facts are deleted and
 * rebuilt from its source lines, never updated in place.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Projection des achats (entrées fournisseur et avoirs) dans FaitAchats et AggAchatsJour :
/// amorçage quand la table est vide, vidage de la file AchatsRecomputeQueue par lots, passage
/// complet. Un fait par ligne d'entrée ; pour un avoir, un fait par lot rendu (EstAvoir).
/// </summary>
public sealed class AchatsAggregator
{
    private readonly Func<AppDbContext> _factory;
    private readonly StatistiquesOptions _options;
    private readonly IAnalyticsProgressReporter _reporter;
    /// <summary>
    /// This is per instance and reused across calls; DrainOnceAsync passes every batch through it
    /// and dequeues only the ids it reports in ADefiler.
    /// </summary>
    private readonly DrainQuarantaine<int> _quarantaine = new();

    public AchatsAggregator(Func<AppDbContext> dbContextFactory, StatistiquesOptions options, IAnalyticsProgressReporter reporter)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _reporter = reporter ?? throw new ArgumentNullException(nameof(reporter));
    }

    public async Task BootstrapIfEmptyAsync(CancellationToken ct)
    {
        using (var ctx = _factory())
        {
            // Any existing fact counts as initialised, so a partly filled table is not rebuilt
            // here.
            if (await ctx.FaitAchats.AnyAsync(ct))
                return;
        }
        _reporter.Report(new AnalyticsProgressEventArgs { Phase = AnalyticsPhase.Bootstrap });
        await FullPassAsync(ct);
    }

    public async Task DrainOnceAsync(CancellationToken ct)
    {
        List<AchatsRecomputeQueue> lot;
        using (var ctx = _factory())
        {
            // Takes the oldest rows by Id, at most DrainBatchSize of them. They are read untracked
            // because they only supply the ids and the deletion bound.
            lot = await ctx.AchatsRecomputeQueue.AsNoTracking()
                .OrderBy(q => q.Id).Take(_options.DrainBatchSize).ToListAsync(ct);
        }
        if (lot.Count == 0)
            return;

        // An entry can be queued several times, so it is recalculated once per batch.
        var ids = lot.Select(q => q.EntreeId).Distinct().ToList();
        var resultat = await _quarantaine.ExecuterAsync(ids, l => RecalculerAsync(l, ct), ct);

        int pending;
        using (var ctx = _factory())
        {
            // Deletion is bounded by the largest Id read. A row queued for the same entry after
            // the batch was read has a higher Id and survives, so changes made during the
            // recalculation lead to another pass instead of being lost.
            var maxId = lot.Max(q => q.Id);
            var aDefiler = resultat.ADefiler.ToList();
            if (aDefiler.Count > 0)
                await ctx.AchatsRecomputeQueue
                    .Where(q => q.Id <= maxId && aDefiler.Contains(q.EntreeId))
                    .ExecuteDeleteAsync(ct);
            // Counted after the deletion and over the whole queue, so it reports what is left for
            // later cycles.
            pending = await ctx.AchatsRecomputeQueue.CountAsync(ct);
        }

        var erreur = DrainQuarantaine<int>.Decrire(resultat, "achats");
        _reporter.Report(new AnalyticsProgressEventArgs
        {
            Phase = AnalyticsPhase.DrainAchats,
            Processed = resultat.ADefiler.Count - resultat.Quarantaine.Count,
            Pending = pending,
            HasError = erreur != null,
            ErrorMessage = erreur
        });
    }

    public async Task FullPassAsync(CancellationToken ct)
    {
        List<int> entrees;
        long maxQueueId;
        using (var ctx = _factory())
        {
            // The queue's highest Id is captured before the entries are listed. Rows queued after
            // that survive the final delete and are handled by DrainOnceAsync.
            maxQueueId = await ctx.AchatsRecomputeQueue.MaxAsync(q => (long?)q.Id, ct) ?? 0;
            entrees = await Achats(ctx).OrderBy(e => e.Id).Select(e => e.Id).ToListAsync(ct);
        }

        var faits = 0;
        // Each chunk commits on its own, so cancelling between chunks keeps the chunks already
        // rebuilt. Aggregates are not touched in this loop and are rebuilt once at the end.
        for (var i = 0; i < entrees.Count; i += _options.FullPassChunkSize)
        {
            ct.ThrowIfCancellationRequested();
            var tranche = entrees.Skip(i).Take(_options.FullPassChunkSize).ToList();
            using var ctx = _factory();
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            await AnalyticsVerrou.PrendreAsync(ctx, ct);
            await ctx.FaitAchats.Where(f => tranche.Contains(f.EntreeId)).ExecuteDeleteAsync(ct);
            var nouveaux = await ConstruireFaitsAsync(ctx, tranche, ct);
            ctx.FaitAchats.AddRange(nouveaux);
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            faits += nouveaux.Count;
            _reporter.Report(new AnalyticsProgressEventArgs { Phase = AnalyticsPhase.FullPass, Processed = faits });
        }

        using (var ctx = _factory())
        {
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            await AnalyticsVerrou.PrendreAsync(ctx, ct);
            // Removes facts whose entry no longer exists or is no longer a supplier receipt or
            // credit note; the chunk loop cannot reach them because it only visits current
            // entries.
            await ctx.FaitAchats.Where(f => !Achats(ctx).Any(e => e.Id == f.EntreeId)).ExecuteDeleteAsync(ct);
            // A null day list means AggAchatsJour is rebuilt entirely from the remaining facts.
            await ReconstruireAgregatsAsync(ctx, null, ct);
            await ctx.AchatsRecomputeQueue.Where(q => q.Id <= maxQueueId).ExecuteDeleteAsync(ct);
            await tx.CommitAsync(ct);
        }
    }

    private async Task RecalculerAsync(IReadOnlyList<int> entreeIds, CancellationToken ct)
    {
        var ids = entreeIds.ToList();
        using var ctx = _factory();
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        await AnalyticsVerrou.PrendreAsync(ctx, ct);

        // The days are read before the delete, so days an entry no longer covers still get their
        // aggregates rebuilt without it. This covers an entry that was removed or whose date
        // changed.
        var jours = await ctx.FaitAchats.Where(f => ids.Contains(f.EntreeId))
            .Select(f => f.DateKey).Distinct().ToListAsync(ct);
        await ctx.FaitAchats.Where(f => ids.Contains(f.EntreeId)).ExecuteDeleteAsync(ct);

        var nouveaux = await ConstruireFaitsAsync(ctx, ids, ct);
        ctx.FaitAchats.AddRange(nouveaux);
        // This save must come before the aggregate rebuild, which queries FaitAchats in the
        // database; unsaved facts would be missing from the totals.
        await ctx.SaveChangesAsync(ct);

        // Rebuilds the old and new days together, so an entry moved from day key A to day key B
        // rebuilds both A and B.
        await ReconstruireAgregatsAsync(ctx, jours.Union(nouveaux.Select(f => f.DateKey)).ToList(), ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Only supplier receipts and credit notes pass this filter. Other entry kinds never get facts,
    /// and any facts left for them are removed by the full pass.
    /// </summary>
    private static IQueryable<EntreeSet> Achats(AppDbContext ctx) =>
        ctx.Set<EntreeSet>().Where(e => e is EntreeFournisseurSet || e is EntreeAvoirSet);

    private static async Task<List<FaitAchats>> ConstruireFaitsAsync(AppDbContext ctx, List<int> entreeIds, CancellationToken ct)
    {
        // Supplier receipt lines give one fact per line. The day key is built in the query as year
        // * 10000 + month * 100 + day, the same formula FaitVentesAggregator.DateKey applies to
        // credit notes below. The category follows the product's derived type in the order
        // medicament, parapharmacie, ingredient, otherwise Inconnu, and DCIId is set only for
        // SPMedicament.
        var achats = await ctx.LigneEntrees.AsNoTracking()
            .Where(l => entreeIds.Contains(l.EntreeId) && l.Entree is EntreeFournisseurSet)
            .Select(l => new FaitAchats
            {
                DateKey = l.Entree.DateEntree.Year * 10000 + l.Entree.DateEntree.Month * 100 + l.Entree.DateEntree.Day,
                EntreeId = l.EntreeId,
                LigneEntreeId = l.Id,
                FournisseurId = ((EntreeFournisseurSet)l.Entree).FournisseurId,
                ProduitId = l.ProduitId,
                CategorieProduit = l.Produit is SPMedicament ? "Medicament"
                    : l.Produit is ParapharmacieSet ? "Parapharmacie"
                    : l.Produit is IngredientPreparationSet ? "Ingredient" : "Inconnu",
                DCIId = l.Produit is SPMedicament ? (int?)((SPMedicament)l.Produit).DCIId : null,
                FabricantId = l.Produit is SPMedicament ? ((SPMedicament)l.Produit).FabricantId
                    : l.Produit is ParapharmacieSet ? ((ParapharmacieSet)l.Produit).FabricantId : null,
                DepotSetId = l.DepotSetId,
                EmployeId = l.Entree.EmployeSetId,
                EstAvoir = false,
                Qte = l.Qte,
                PrixHt = l.PrixHt,
                TotalHt = l.TotalHt,
                TotalTtc = l.TotalTtc,
                TotalTva = l.TotalTva,
                TotalRemise = l.TotalRemise,
                TotalNet = l.TotalNet,
                ValeurBonus = l.ValeurBonus
            })
            .ToListAsync(ct);

        // Avoirs : les lignes rendues d'un même lot forment un seul fait (grain EntreeId + LigneEntreeId).
        var rendus = await ctx.Set<LigneAvoirSet>().AsNoTracking()
            .Where(la => entreeIds.Contains(la.EntreeAvoirSetId))
            .GroupBy(la => new
            {
                la.EntreeAvoirSetId, la.LigneEntreeSetId, la.EntreeAvoirSet.DateEntree,
                la.EntreeAvoirSet.FournisseurId, la.EntreeAvoirSet.EmployeSetId,
                la.LigneEntreeSet.ProduitId, la.LigneEntreeSet.DepotSetId, la.LigneEntreeSet.PrixHt,
                EstMedicament = la.LigneEntreeSet.Produit is SPMedicament,
                EstPara = la.LigneEntreeSet.Produit is ParapharmacieSet,
                EstIngredient = la.LigneEntreeSet.Produit is IngredientPreparationSet
            })
            .Select(g => new
            {
                g.Key,
                Qte = g.Sum(x => x.Qte), TotalHt = g.Sum(x => x.TotalHt), TotalTtc = g.Sum(x => x.TotalTtc),
                TotalTva = g.Sum(x => x.TotalTva), TotalRemise = g.Sum(x => x.TotalRemise), TotalNet = g.Sum(x => x.TotalNet)
            })
            .ToListAsync(ct);

        // Credit-note facts take PrixHt from the returned receipt line and the summed quantities
        // and amounts of the grouped return lines. EstAvoir marks them so the daily totals can
        // count credit notes separately.
        achats.AddRange(rendus.Select(r => new FaitAchats
        {
            DateKey = FaitVentesAggregator.DateKey(r.Key.DateEntree),
            EntreeId = r.Key.EntreeAvoirSetId,
            LigneEntreeId = r.Key.LigneEntreeSetId,
            FournisseurId = r.Key.FournisseurId,
            ProduitId = r.Key.ProduitId,
            CategorieProduit = r.Key.EstMedicament ? "Medicament" : r.Key.EstPara ? "Parapharmacie" : r.Key.EstIngredient ? "Ingredient" : "Inconnu",
            DepotSetId = r.Key.DepotSetId,
            EmployeId = r.Key.EmployeSetId,
            EstAvoir = true,
            Qte = r.Qte,
            PrixHt = r.Key.PrixHt,
            TotalHt = r.TotalHt,
            TotalTtc = r.TotalTtc,
            TotalTva = r.TotalTva,
            TotalRemise = r.TotalRemise,
            TotalNet = r.TotalNet
        }));
        return achats;
    }

    private static async Task ReconstruireAgregatsAsync(AppDbContext ctx, List<int>? jours, CancellationToken ct)
    {
        // With a null list every day is rebuilt. With a list, only those DateKeys are deleted and
        // regrouped, and an empty list returns before any delete or save.
        IQueryable<FaitAchats> faits = ctx.FaitAchats.AsNoTracking();
        if (jours != null)
        {
            if (jours.Count == 0) return;
            faits = faits.Where(f => jours.Contains(f.DateKey));
            await ctx.AggAchatsJours.Where(a => jours.Contains(a.DateKey)).ExecuteDeleteAsync(ct);
        }
        else
        {
            await ctx.AggAchatsJours.ExecuteDeleteAsync(ct);
        }

        // Produces one row per day and supplier. NbLignes counts facts while NbAvoirs counts
        // distinct credit-note entries, so two returned lots of one credit note give NbLignes 2
        // and NbAvoirs 1.
        ctx.AggAchatsJours.AddRange(await faits
            .GroupBy(f => new { f.DateKey, f.FournisseurId })
            .Select(g => new AggAchatsJour
            {
                DateKey = g.Key.DateKey, FournisseurId = g.Key.FournisseurId,
                NbLignes = g.Count(), NbAvoirs = g.Where(f => f.EstAvoir).Select(f => f.EntreeId).Distinct().Count(),
                Qte = g.Sum(f => f.Qte), TotalHt = g.Sum(f => f.TotalHt), TotalTtc = g.Sum(f => f.TotalTtc),
                TotalTva = g.Sum(f => f.TotalTva), TotalRemise = g.Sum(f => f.TotalRemise), TotalNet = g.Sum(f => f.TotalNet)
            }).ToListAsync(ct));
        // Only the new aggregate rows are saved here; the caller's transaction still decides
        // whether everything is committed.
        await ctx.SaveChangesAsync(ct);
    }
}
