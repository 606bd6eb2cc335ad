/*
 * Turns free sales, CHIFA sales and preparations into one fact per sold line, carrying cost,
 * margin, the split between pre-tax amount and tax, the CHIFA surcharge and FAE shares, and the
 * free-unit shares. The facts of the touched days are then regrouped into four daily aggregate
 * tables. Every write path deletes and rebuilds the facts of a set of sales inside a transaction
 * that first calls AnalyticsVerrou.PrendreAsync. The aggregates are then rebuilt from the saved
 * facts. DateKey is also used by AchatsAggregator for credit notes.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.Services;

/// <summary>
/// Projection des ventes (libres, CHIFA, préparations) dans FaitVentes et ses agrégats journaliers
/// (AggVentesJour, AggPerfEmploye, AggVentesAnalyse, AggVentesFournisseur) : amorçage quand la table
/// est vide, vidage de la file AnalyticsRecomputeQueue par lots, passage complet.
/// </summary>
public sealed class FaitVentesAggregator
{
    private readonly Func<AppDbContext> _factory;
    private readonly StatistiquesOptions _options;
    private readonly IAnalyticsProgressReporter _reporter;
    /// <summary>
    /// This is per instance and reused across DrainOnceAsync calls; only the ids it returns in
    /// ADefiler are dequeued.
    /// </summary>
    private readonly DrainQuarantaine<int> _quarantaine = new();

    public FaitVentesAggregator(Func<AppDbContext> dbContextFactory, StatistiquesOptions options, IAnalyticsProgressReporter reporter)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _reporter = reporter ?? throw new ArgumentNullException(nameof(reporter));
    }

    public async Task BootstrapIfEmptyAsync(CancellationToken ct)
    {
        using (var ctx = _factory())
        {
            if (await ctx.FaitVentes.AnyAsync(ct))
                return;
        }
        _reporter.Report(new AnalyticsProgressEventArgs { Phase = AnalyticsPhase.Bootstrap });
        await FullPassAsync(ct);
    }

    /// <summary>
    /// Recalcule un lot de la file (DrainBatchSize lignes, les plus anciennes d'abord). Les ventes
    /// recalculées sont retirées de la file ; celles en échec y restent pour le cycle suivant, sauf
    /// mise en quarantaine après échecs répétés.
    /// </summary>
    public async Task DrainOnceAsync(CancellationToken ct)
    {
        List<AnalyticsRecomputeQueue> lot;
        using (var ctx = _factory())
        {
            // Reads the oldest rows untracked; a sale queued several times appears only once in
            // ids.
            lot = await ctx.AnalyticsRecomputeQueue.AsNoTracking()
                .OrderBy(q => q.Id).Take(_options.DrainBatchSize).ToListAsync(ct);
        }
        if (lot.Count == 0)
            return;

        var ids = lot.Select(q => q.SortieId).Distinct().ToList();
        var resultat = await _quarantaine.ExecuterAsync(ids, l => RecalculerAsync(l, ct), ct);

        int pending;
        using (var ctx = _factory())
        {
            // Rows with an Id above maxId were queued after this batch was read, possibly for the
            // same sale. They are kept so the later change causes another recomputation instead of
            // being dropped.
            var maxId = lot.Max(q => q.Id);
            var aDefiler = resultat.ADefiler.ToList();
            if (aDefiler.Count > 0)
                await ctx.AnalyticsRecomputeQueue
                    .Where(q => q.Id <= maxId && aDefiler.Contains(q.SortieId))
                    .ExecuteDeleteAsync(ct);
            // Counted after the deletion and over the whole queue, for progress reporting.
            pending = await ctx.AnalyticsRecomputeQueue.CountAsync(ct);
        }

        var erreur = DrainQuarantaine<int>.Decrire(resultat, "ventes");
        _reporter.Report(new AnalyticsProgressEventArgs
        {
            Phase = AnalyticsPhase.DrainVentes,
            Processed = resultat.ADefiler.Count - resultat.Quarantaine.Count,
            Pending = pending,
            HasError = erreur != null,
            ErrorMessage = erreur
        });
    }

    /// <summary>
    /// Reconstruit les faits de toutes les ventes par tranches de FullPassChunkSize, supprime les
    /// faits orphelins, puis reconstruit tous les agrégats. Les entrées de file présentes au début
    /// sont couvertes par le passage et retirées.
    /// </summary>
    public async Task FullPassAsync(CancellationToken ct)
    {
        List<int> sorties;
        long maxQueueId;
        using (var ctx = _factory())
        {
            // Captured before the sales are listed, so queue rows added during the pass survive
            // its final delete and are drained later.
            maxQueueId = await ctx.AnalyticsRecomputeQueue.MaxAsync(q => (long?)q.Id, ct) ?? 0;
            sorties = await Ventes(ctx.Sorties).OrderBy(s => s.Id).Select(s => s.Id).ToListAsync(ct);
        }

        var faits = 0;
        // Chunks commit independently. Cancellation, checked before each chunk, leaves the earlier
        // chunks committed, and the aggregates stay as they were until the final step runs.
        for (var i = 0; i < sorties.Count; i += _options.FullPassChunkSize)
        {
            ct.ThrowIfCancellationRequested();
            var tranche = sorties.Skip(i).Take(_options.FullPassChunkSize).ToList();
            using var ctx = _factory();
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            await AnalyticsVerrou.PrendreAsync(ctx, ct);
            await ctx.FaitVentes.Where(f => tranche.Contains(f.SortieId)).ExecuteDeleteAsync(ct);
            var nouveaux = await ConstruireFaitsAsync(ctx, tranche, ct);
            ctx.FaitVentes.AddRange(nouveaux);
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            faits += nouveaux.Count;
            _reporter.Report(new AnalyticsProgressEventArgs { Phase = AnalyticsPhase.FullPass, Processed = faits });
        }

        using (var ctx = _factory())
        {
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            await AnalyticsVerrou.PrendreAsync(ctx, ct);
            // The chunk loop cannot reach facts of sales that were deleted or no longer match
            // Ventes, so they are removed here before the full aggregate rebuild.
            await ctx.FaitVentes.Where(f => !Ventes(ctx.Sorties).Any(s => s.Id == f.SortieId)).ExecuteDeleteAsync(ct);
            await ReconstruireAgregatsAsync(ctx, null, ct);
            await ctx.AnalyticsRecomputeQueue.Where(q => q.Id <= maxQueueId).ExecuteDeleteAsync(ct);
            await tx.CommitAsync(ct);
        }
    }

    /// <summary>Recalcule les faits d'un ensemble de ventes et les agrégats des jours touchés.</summary>
    private async Task RecalculerAsync(IReadOnlyList<int> sortieIds, CancellationToken ct)
    {
        var ids = sortieIds.ToList();
        using var ctx = _factory();
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        await AnalyticsVerrou.PrendreAsync(ctx, ct);

        // The old days are read before the delete, so a sale that was removed or moved to another
        // day still triggers a rebuild of the day it left.
        var jours = await ctx.FaitVentes.Where(f => ids.Contains(f.SortieId))
            .Select(f => f.DateKey).Distinct().ToListAsync(ct);
        await ctx.FaitVentes.Where(f => ids.Contains(f.SortieId)).ExecuteDeleteAsync(ct);

        var nouveaux = await ConstruireFaitsAsync(ctx, ids, ct);
        ctx.FaitVentes.AddRange(nouveaux);
        // Saved before the rebuild because ReconstruireAgregatsAsync queries the stored facts, not
        // the tracked ones.
        await ctx.SaveChangesAsync(ct);

        await ReconstruireAgregatsAsync(ctx, jours.Union(nouveaux.Select(f => f.DateKey)).ToList(), ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Covers the same three sale kinds as the line filters in ConstruireFaitsAsync and
    /// UgParLigneAsync.
    /// </summary>
    private static IQueryable<SortieBase> Ventes(IQueryable<SortieBase> sorties) =>
        sorties.Where(s => s is SortieVenteLibreSet || s is SortieVenteChifaSet || s is Preparation);

    /// <summary>
    /// Packs a date as year * 10000 + month * 100 + day and drops the time of day. Keys therefore
    /// sort chronologically and divide back: key / 10000 is the year, key / 100 % 100 the month and
    /// key % 100 the day.
    /// </summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>
    /// A flat row read from a sale line together with its sale, lot and product, so the fact
    /// computation runs in memory without further navigation.
    /// </summary>
    private sealed class Source
    {
        public int LigneId, SortieId, LigneEntreeId;
        public DateTime Date;
        public int? EmployeId, ClientId, DciId, FabricantId;
        public bool EstChifa, EstPreparation, EstMedicament, EstPara, EstIngredient, IsVrac;
        public Guid ProduitId;
        public Guid? FournisseurId;
        public TypeEntree? TypeEntree;
        public decimal Qte, QteUnites, TotalVente, PrixAchat, Tva, PartCaisse, PartAssure;
        public decimal MajorationFacture, FaeFacture;
        public TypeBonus TypeBonus;
        public decimal ValeurBonus, QteRecue;
    }

    /// <summary>
    /// Une ligne de fait par ligne de vente : montants, quantités et coût tels que la vente les
    /// porte ; majoration et FAE CHIFA de la facture ventilées au prorata du montant des lignes ;
    /// unités gratuites du lot réparties sur ses ventes dans l'ordre chronologique.
    /// </summary>
    private static async Task<List<FaitVentes>> ConstruireFaitsAsync(AppDbContext ctx, List<int> sortieIds, CancellationToken ct)
    {
        // Keeps only lines of the requested sales. A pending CHIFA instance gets no facts until it
        // is marked paid, and the next recomputation of that sale creates them. Non-CHIFA lines
        // carry PartCaisse 0 and PartAssure equal to the full TotalVente.
        var sources = await ctx.LigneSorties.AsNoTracking()
            .Where(l => sortieIds.Contains(l.SortieId))
            .Where(l => l.Sortie is SortieVenteLibreSet || l.Sortie is SortieVenteChifaSet || l.Sortie is Preparation)
            // Instances CHIFA en attente : hors chiffre d'affaires jusqu'à leur règlement.
            .Where(l => !(l.Sortie is SortieVenteChifaSet
                          && ((SortieVenteChifaSet)l.Sortie).IsInstance
                          && !((SortieVenteChifaSet)l.Sortie).IsInstanceReglee))
            .Select(l => new Source
            {
                LigneId = l.Id,
                SortieId = l.SortieId,
                LigneEntreeId = l.LigneEntreesId,
                Date = l.Sortie.Date,
                EmployeId = l.Sortie.EmployeSetId,
                ClientId = ((SortieVenteSetBase)l.Sortie).ClientSetId,
                EstChifa = l.Sortie is SortieVenteChifaSet,
                EstPreparation = l.Sortie is Preparation,
                ProduitId = l.LigneEntreesSet.ProduitId,
                EstMedicament = l.LigneEntreesSet.Produit is SPMedicament,
                EstPara = l.LigneEntreesSet.Produit is ParapharmacieSet,
                EstIngredient = l.LigneEntreesSet.Produit is IngredientPreparationSet,
                DciId = l.LigneEntreesSet.Produit is SPMedicament ? (int?)((SPMedicament)l.LigneEntreesSet.Produit).DCIId : null,
                FabricantId = l.LigneEntreesSet.Produit is SPMedicament
                    ? ((SPMedicament)l.LigneEntreesSet.Produit).FabricantId
                    : l.LigneEntreesSet.Produit is ParapharmacieSet ? ((ParapharmacieSet)l.LigneEntreesSet.Produit).FabricantId : null,
                FournisseurId = l.LigneEntreesSet.Entree is EntreeFournisseurSet
                    ? (Guid?)((EntreeFournisseurSet)l.LigneEntreesSet.Entree).FournisseurId : null,
                TypeEntree = (TypeEntree?)l.LigneEntreesSet.Entree.TypeEntree,
                IsVrac = l.IsVrac,
                Qte = l.Qte,
                QteUnites = l.QteUnites,
                TotalVente = l.TotalVente,
                PrixAchat = l.PrixAchat,
                Tva = l.LigneEntreesSet.Tva,
                PartCaisse = l is LigneSortieChifaSet ? ((LigneSortieChifaSet)l).MontantPS : 0m,
                PartAssure = l is LigneSortieChifaSet ? ((LigneSortieChifaSet)l).MtAssure : l.TotalVente,
                MajorationFacture = l.Sortie is SortieVenteChifaSet ? ((SortieVenteChifaSet)l.Sortie).MontantMajorationFacture : 0m,
                FaeFacture = l.Sortie is SortieVenteChifaSet ? ((SortieVenteChifaSet)l.Sortie).MontantFAE : 0m,
                TypeBonus = l.LigneEntreesSet.TypeBonus,
                ValeurBonus = l.LigneEntreesSet.ValeurBonus,
                QteRecue = l.LigneEntreesSet.Qte
            })
            .ToListAsync(ct);

        // The free-unit shares are computed before the loop because each one depends on all sales
        // of its lot, not only the sales in this batch.
        var ug = await UgParLigneAsync(ctx, sources, ct);

        var faits = new List<FaitVentes>(sources.Count);
        // Handles one invoice per group. The surcharge and FAE are header values read from the
        // sale, so every line of the group carries the same amounts and the first line stands for
        // all.
        foreach (var facture in sources.GroupBy(s => s.SortieId))
        {
            var lignes = facture.OrderBy(s => s.LigneId).ToList();
            var premiere = lignes[0];
            // The weights follow the same LigneId order as the lines, so majorations[i] and fae[i]
            // belong to lignes[i]. A non-CHIFA sale spreads header amounts of 0.
            var poids = lignes.Select(s => s.TotalVente).ToList();
            var majorations = VentilationChifa.AuProrata(premiere.MajorationFacture, poids);
            var fae = VentilationChifa.AuProrata(premiere.FaeFacture, poids);

            for (var i = 0; i < lignes.Count; i++)
            {
                var s = lignes[i];
                // The cost is rounded to 2 decimals with halves away from zero, so PrixAchat 1.255
                // × Qte 2 gives 2.51 and 0.125 × 1 gives 0.13.
                var cout = Math.Round(s.PrixAchat * s.Qte, 2, MidpointRounding.AwayFromZero);
                // Accepts Tva as either a fraction or a percentage: 0.19 is used as is and 19
                // becomes 0.19. A value of exactly 1 counts as a fraction.
                var taux = s.Tva <= 1m ? s.Tva : s.Tva / 100m;
                // TotalVente is treated as including tax, so 119.00 at 19 % gives 100.00 before
                // tax and 19.00 tax. The tax is the remainder, so both always add back to
                // TotalVente.
                var ht = Math.Round(s.TotalVente / (1m + taux), 2, MidpointRounding.AwayFromZero);
                // A line with no entry in the dictionary sold no free units.
                var qteUg = ug.TryGetValue(s.LigneId, out var q) ? q : 0m;
                // Unites takes the unit count for bulk lines and the quantity otherwise. Marge is
                // the sale amount minus the rounded cost, so it can be negative.
                faits.Add(new FaitVentes
                {
                    DateKey = DateKey(s.Date),
                    HeureLocale = s.Date.Hour,
                    SortieId = s.SortieId,
                    LigneSortieId = s.LigneId,
                    ProduitId = s.ProduitId,
                    CategorieProduit = s.EstMedicament ? "Medicament" : s.EstPara ? "Parapharmacie" : s.EstIngredient ? "Ingredient" : "Inconnu",
                    DCIId = s.DciId,
                    FabricantId = s.FabricantId,
                    EmployeId = s.EmployeId,
                    ClientId = s.ClientId,
                    Canal = s.EstChifa ? "Chifa" : s.EstPreparation ? "Preparation" : "Libre",
                    IsVrac = s.IsVrac,
                    Organisme = s.EstChifa ? "Inconnu" : "Aucun",
                    OrigineDocument = s.TypeEntree == global::DalvoNo.Models.TypeEntree.Facture ? "Facture" : s.TypeEntree == global::DalvoNo.Models.TypeEntree.BL ? "BL" : "Autre",
                    FournisseurId = s.FournisseurId,
                    Quantite = s.Qte,
                    Unites = s.IsVrac ? s.QteUnites : s.Qte,
                    MontantNet = s.TotalVente,
                    CoutAchat = cout,
                    Marge = s.TotalVente - cout,
                    TauxTva = s.Tva,
                    MontantHt = ht,
                    MontantTva = s.TotalVente - ht,
                    PartCaisse = s.PartCaisse,
                    PartAssure = s.PartAssure,
                    MajorationVentilee = majorations[i],
                    FaeVentile = fae[i],
                    LigneEntreeId = s.LigneEntreeId,
                    QuantiteUg = qteUg,
                    MontantUg = EcoulementUg.MontantUg(s.TotalVente, s.Qte, qteUg)
                });
            }
        }
        return faits;
    }

    /// <summary>
    /// Part d'unités gratuites de chaque ligne : pour chaque lot porteur d'UG, toutes ses ventes
    /// sont relues afin de répartir l'UG du lot dans l'ordre chronologique.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> UgParLigneAsync(AppDbContext ctx, List<Source> sources, CancellationToken ct)
    {
        var parLigne = new Dictionary<int, decimal>();
        // A lot carries free units when its bonus type qualifies and ValeurBonus is positive. One
        // source per lot is enough because QteRecue, TypeBonus and ValeurBonus come from the lot
        // and are equal on all its lines.
        var lots = sources.Where(s => EcoulementUg.PorteDesUg(s.TypeBonus) && s.ValeurBonus > 0m)
            .GroupBy(s => s.LigneEntreeId).Select(g => g.First()).ToList();
        if (lots.Count == 0)
            return parLigne;

        var lotIds = lots.Select(l => l.LigneEntreeId).ToList();
        // Reads every sale of those lots, including sales outside the batch, because the
        // chronological split needs their full history. The caller only looks up its own line ids
        // in the result.
        var ventesDesLots = await ctx.LigneSorties.AsNoTracking()
            .Where(l => lotIds.Contains(l.LigneEntreesId))
            .Where(l => l.Sortie is SortieVenteLibreSet || l.Sortie is SortieVenteChifaSet || l.Sortie is Preparation)
            .Select(l => new { l.LigneEntreesId, l.Id, l.Sortie.Date, l.Qte })
            .ToListAsync(ct);

        foreach (var lot in lots)
        {
            // The lot's free-unit total comes from the received quantity and the bonus settings,
            // then it is split over the lot's sales by EcoulementUg.Repartir.
            var ugDuLot = EcoulementUg.UgDuLot(lot.QteRecue, lot.TypeBonus, lot.ValeurBonus);
            var ventes = ventesDesLots.Where(v => v.LigneEntreesId == lot.LigneEntreeId)
                .Select(v => new EcoulementUg.Vente(v.Id, v.Date, v.Qte));
            foreach (var (ligne, part) in EcoulementUg.Repartir(ugDuLot, ventes))
                parLigne[ligne] = part;
        }
        return parLigne;
    }

    /// <summary>
    /// Reconstruit les agrégats des jours donnés (tous si null) à partir de FaitVentes.
    /// </summary>
    private static async Task ReconstruireAgregatsAsync(AppDbContext ctx, List<int>? jours, CancellationToken ct)
    {
        // With a null list every day is rebuilt, and an empty list returns at once without saving.
        // Otherwise all four tables lose only the listed DateKeys, which are then regrouped from
        // the facts of those days.
        IQueryable<FaitVentes> faits = ctx.FaitVentes.AsNoTracking();
        if (jours != null)
        {
            if (jours.Count == 0) return;
            faits = faits.Where(f => jours.Contains(f.DateKey));
            await ctx.AggVentesJours.Where(a => jours.Contains(a.DateKey)).ExecuteDeleteAsync(ct);
            await ctx.AggPerfEmployes.Where(a => jours.Contains(a.DateKey)).ExecuteDeleteAsync(ct);
            await ctx.AggVentesAnalyses.Where(a => jours.Contains(a.DateKey)).ExecuteDeleteAsync(ct);
            await ctx.AggVentesFournisseurs.Where(a => jours.Contains(a.DateKey)).ExecuteDeleteAsync(ct);
        }
        else
        {
            await ctx.AggVentesJours.ExecuteDeleteAsync(ct);
            await ctx.AggPerfEmployes.ExecuteDeleteAsync(ct);
            await ctx.AggVentesAnalyses.ExecuteDeleteAsync(ct);
            await ctx.AggVentesFournisseurs.ExecuteDeleteAsync(ct);
        }

        // NbVentes counts distinct sales while NbLignes counts facts, so one sale of three lines
        // gives 1 and 3.
        ctx.AggVentesJours.AddRange(await faits
            .GroupBy(f => new { f.DateKey, f.Canal, f.CategorieProduit })
            .Select(g => new AggVentesJour
            {
                DateKey = g.Key.DateKey, Canal = g.Key.Canal, CategorieProduit = g.Key.CategorieProduit,
                NbVentes = g.Select(f => f.SortieId).Distinct().Count(), NbLignes = g.Count(),
                Unites = g.Sum(f => f.Unites), CA = g.Sum(f => f.MontantNet),
                CoutAchat = g.Sum(f => f.CoutAchat), Marge = g.Sum(f => f.Marge)
            }).ToListAsync(ct));

        // Facts with no employee are left out here, so these totals can be lower than
        // AggVentesJour for the same day.
        ctx.AggPerfEmployes.AddRange(await faits.Where(f => f.EmployeId != null)
            .GroupBy(f => new { f.DateKey, EmployeId = f.EmployeId!.Value, f.CategorieProduit, f.Canal })
            .Select(g => new AggPerfEmploye
            {
                DateKey = g.Key.DateKey, EmployeId = g.Key.EmployeId, CategorieProduit = g.Key.CategorieProduit, Canal = g.Key.Canal,
                NbVentes = g.Select(f => f.SortieId).Distinct().Count(), NbLignes = g.Count(),
                Unites = g.Sum(f => f.Unites), CA = g.Sum(f => f.MontantNet),
                CoutAchat = g.Sum(f => f.CoutAchat), Marge = g.Sum(f => f.Marge)
            }).ToListAsync(ct));

        // Carries the CHIFA fund and insured shares, the surcharge and FAE sums and the free-unit
        // figures. BeneficeRepository reads Majoration and Fae from this table for the Chifa
        // channel.
        ctx.AggVentesAnalyses.AddRange(await faits
            .GroupBy(f => new { f.DateKey, f.Canal, f.Organisme, f.CategorieProduit, f.OrigineDocument })
            .Select(g => new AggVentesAnalyse
            {
                DateKey = g.Key.DateKey, Canal = g.Key.Canal, Organisme = g.Key.Organisme,
                CategorieProduit = g.Key.CategorieProduit, OrigineDocument = g.Key.OrigineDocument,
                NbLignes = g.Count(), Unites = g.Sum(f => f.Unites), CA = g.Sum(f => f.MontantNet),
                CoutAchat = g.Sum(f => f.CoutAchat), Marge = g.Sum(f => f.Marge),
                PartCaisse = g.Sum(f => f.PartCaisse), PartAssure = g.Sum(f => f.PartAssure),
                Majoration = g.Sum(f => f.MajorationVentilee), Fae = g.Sum(f => f.FaeVentile),
                QuantiteUg = g.Sum(f => f.QuantiteUg), CaUg = g.Sum(f => f.MontantUg)
            }).ToListAsync(ct));

        // Holds the same measures as AggVentesAnalyse, split further by supplier. Lines without a
        // supplier are grouped together under a single fallback key.
        ctx.AggVentesFournisseurs.AddRange(await faits
            .GroupBy(f => new { f.DateKey, f.Canal, f.Organisme, f.CategorieProduit, f.OrigineDocument, FournisseurId = f.FournisseurId ?? Guid.Empty })
            .Select(g => new AggVentesFournisseur
            {
                DateKey = g.Key.DateKey, Canal = g.Key.Canal, Organisme = g.Key.Organisme,
                CategorieProduit = g.Key.CategorieProduit, OrigineDocument = g.Key.OrigineDocument,
                FournisseurId = g.Key.FournisseurId,
                NbLignes = g.Count(), Unites = g.Sum(f => f.Unites), CA = g.Sum(f => f.MontantNet),
                CoutAchat = g.Sum(f => f.CoutAchat), Marge = g.Sum(f => f.Marge),
                PartCaisse = g.Sum(f => f.PartCaisse), PartAssure = g.Sum(f => f.PartAssure),
                Majoration = g.Sum(f => f.MajorationVentilee), Fae = g.Sum(f => f.FaeVentile),
                QuantiteUg = g.Sum(f => f.QuantiteUg), CaUg = g.Sum(f => f.MontantUg)
            }).ToListAsync(ct));

        // All added rows are saved together, and nothing is committed until the caller commits its
        // transaction.
        await ctx.SaveChangesAsync(ct);
    }
}
