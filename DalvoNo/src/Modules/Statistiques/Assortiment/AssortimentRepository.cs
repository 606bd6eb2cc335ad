/*
 * Aggregates sales facts per product over an inclusive range of integer date keys, then derives an
 * ABC ranking with summary figures, a top-N list by revenue, and a four-quadrant split on units
 * sold against margin rate. Each public method opens its own context from the factory, gets the
 * per-product sums from ParProduitAsync, and, where labels are needed, looks up names and
 * categories with NomsAsync before shaping the result in memory.
 */
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;
using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;

namespace DalvoNo.Modules.Statistiques.Assortiment;

/// <summary>Analyse d'assortiment : agrégation des ventes par produit (CA, marge, ABC).</summary>
public class AssortimentRepository
{
    /// <summary>
    /// Called once per public method; the context it returns is disposed when that method ends.
    /// </summary>
    private readonly Func<AppDbContext> _factory;
    public AssortimentRepository(Func<AppDbContext> dbContextFactory) => _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

    /// <summary>
    /// Packs a date as year*10000 + month*100 + day, so numeric order matches calendar order; for
    /// example, month 3, day 5 ends in 0305.
    /// </summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>Agrège CA / marge / unités par produit, sur la période.</summary>
    private sealed class ProduitAgg { public Guid ProduitId; public decimal CA, Marge, Unites; }

    /// <summary>
    /// Both bounds are inclusive. The grouping and sums are translated by EF Core and run in the
    /// database, so only one row per product comes back.
    /// </summary>
    private static async Task<List<ProduitAgg>> ParProduitAsync(AppDbContext ctx, int du, int au, CancellationToken ct)
    {
        var rows = await ctx.FaitVentes
            .Where(d => d.DateKey >= du && d.DateKey <= au)
            .GroupBy(d => d.ProduitId)
            .Select(g => new ProduitAgg {
                ProduitId = g.Key,
                CA = g.Sum(x => x.MontantNet),
                Marge = g.Sum(x => x.Marge),
                Unites = g.Sum(x => x.Quantite),
            })
            .ToListAsync(ct);
        return rows;
    }

    public async Task<(AbcKpis kpis, List<ProduitAbc> produits)> GetAbcAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        var parProduit = await ParProduitAsync(ctx, du, au, ct);
        var noms = await NomsAsync(ctx, parProduit.Select(p => p.ProduitId), ct);

        // If this total is zero or less, every product gets a cumulative share and a part of 0 and
        // therefore lands in class A.
        var caTotal = parProduit.Sum(p => p.CA);
        var tries = parProduit.OrderByDescending(p => p.CA).ToList();

        var resultat = new List<ProduitAbc>();
        var kpis = new AbcKpis { CaTotal = caTotal };
        decimal cumul = 0;
        foreach (var p in tries)
        {
            cumul += p.CA;
            // The share includes the current product. For revenues 50, 30, 15 and 5 out of 100,
            // the shares are 50, 80, 95 and 100, giving A, A, B and C.
            double cumulPct = caTotal > 0 ? (double)(cumul / caTotal) * 100 : 0;
            string classe = cumulPct <= 80 ? "A" : cumulPct <= 95 ? "B" : "C";
            if (classe == "A") { kpis.NbA++; kpis.CaA += p.CA; }
            else if (classe == "B") { kpis.NbB++; kpis.CaB += p.CA; }
            else kpis.NbC++;
            // A product missing from the dimension leaves the tuple at its default, so the name
            // becomes "—" and the category becomes empty.
            noms.TryGetValue(p.ProduitId, out var info);
            resultat.Add(new ProduitAbc {
                Produit = info.Nom ?? "—", Categorie = info.Cat ?? "",
                CA = p.CA, Marge = p.Marge, Classe = classe, CumulPct = cumulPct,
                Part = caTotal > 0 ? (double)(p.CA / caTotal) * 100 : 0,
            });
        }
        return (kpis, resultat);
    }

    /// <summary>Top produits (classement par CA).</summary>
    public async Task<List<ProduitPerf>> GetTopProduitsAsync(int du, int au, int take = 20, CancellationToken ct = default)
    {
        using var ctx = _factory();
        var parProduit = await ParProduitAsync(ctx, du, au, ct);
        var noms = await NomsAsync(ctx, parProduit.Select(p => p.ProduitId), ct);
        // Rank is the 1-based position after sorting by revenue in descending order.
        return parProduit.OrderByDescending(p => p.CA).Take(take)
            .Select((p, i) => { noms.TryGetValue(p.ProduitId, out var n); return new ProduitPerf {
                Rang = i + 1, Produit = n.Nom ?? "—", CA = p.CA, Marge = p.Marge, Unites = p.Unites }; })
            .ToList();
    }

    /// <summary>Matrice rotation × marge (4 quadrants) : rotation = unités vendues, marge = taux de marge (marge
    /// rapportée au CA). Le seuil est la médiane pour chaque axe.</summary>
    public async Task<List<QuadrantStat>> GetMatriceRotationMargeAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // Only products with positive revenue are kept, so the margin-rate division below has a
        // non-zero divisor.
        var parProduit = (await ParProduitAsync(ctx, du, au, ct)).Where(p => p.CA > 0).ToList();
        if (parProduit.Count == 0) return EmptyQuadrants();

        double rotMed = Median(parProduit.Select(p => (double)p.Unites));
        double margeMed = Median(parProduit.Select(p => p.CA > 0 ? (double)(p.Marge / p.CA) : 0));

        var quads = EmptyQuadrants();
        foreach (var p in parProduit)
        {
            double rot = (double)p.Unites;
            double marge = p.CA > 0 ? (double)(p.Marge / p.CA) : 0;
            // A value equal to the median counts as strong. For example, with medians of 8 units
            // and a 0.25 margin rate, 10 units at 0.30 gives index 0.
            bool fortR = rot >= rotMed, fortM = marge >= margeMed;
            // The index follows the order built by EmptyQuadrants: 0 stars, 1 high rotation with
            // low margin, 2 low rotation with high margin, 3 low on both.
            int idx = (fortR && fortM) ? 0 : fortR ? 1 : fortM ? 2 : 3;
            quads[idx].NbProduits++; quads[idx].CA += p.CA; quads[idx].Marge += p.Marge;
        }
        return quads;
    }

    private static List<QuadrantStat> EmptyQuadrants() =>
    [
        new() { Nom = "Étoiles", Description = "rotation forte · marge forte", Couleur = "#16A34A" },
        new() { Nom = "Vaches à lait", Description = "rotation forte · marge faible", Couleur = "#2563EB" },
        new() { Nom = "Dilemmes", Description = "rotation faible · marge forte", Couleur = "#F59E0B" },
        new() { Nom = "Poids morts", Description = "rotation faible · marge faible", Couleur = "#DC2626" }
    ];

    private static double Median(IEnumerable<double> values)
    {
        var v = values.OrderBy(x => x).ToList();
        if (v.Count == 0) return 0;
        int mid = v.Count / 2;
        // With an even count, the two middle values are averaged: [1,3,5,7] gives 4. An empty
        // input gives 0.
        return v.Count % 2 == 1 ? v[mid] : (v[mid - 1] + v[mid]) / 2.0;
    }

    /// <summary>Noms (libellé + catégorie) des produits demandés depuis la dimension produit.</summary>
    private static async Task<Dictionary<Guid, (string? Nom, string? Cat)>> NomsAsync(AppDbContext ctx, IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        // With no ids, the method returns without querying.
        if (list.Count == 0) return new();
        var rows = await ctx.DimProduits.AsNoTracking()
            .Where(d => list.Contains(d.ProduitId))
            .Select(d => new { d.ProduitId, d.NomCommercial, d.CategorieProduit }).ToListAsync(ct);
        // ToDictionary throws if the dimension holds two rows for the same product.
        return rows.ToDictionary(d => d.ProduitId, d => (d.NomCommercial, d.CategorieProduit));
    }
}
