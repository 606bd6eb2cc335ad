/*
 * Reads sales aggregated per supplier over an inclusive DateKey range, either as period totals or
 * split by year and month, and turns them into screen rows labelled with supplier names. Each
 * public reader opens its own context from the factory and disposes it on return. The private
 * query extensions and the name lookup run one after another on that same context. Plafonner and
 * Barres then work in memory on the rows already read: the first folds the tail into one aggregate
 * row, and the second sets each row's BarWidth in place.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Statistiques.Query;

namespace DalvoNo.Modules.Statistiques.Shared;

/// <summary>Ventes par fournisseur.</summary>
public static class VentesParFournisseur
{
    /// <summary>Libellé de la ligne agrégée des fournisseurs au-delà du Top N (utilisé aussi par le moteur d'anomalies).</summary>
    public const string LibelleAutres = "Autres fournisseurs";

    /// <summary>CA / coût / marge / unités / nombre de tickets par fournisseur sur la période.</summary>
    public static async Task<List<VenteFournisseurRow>> LireAsync(Func<AppDbContext> factory, int du, int au, string? categorie = null, CancellationToken ct = default)
    {
        using var ctx = factory();
        // Rows come back sorted by CA descending, which is the order Plafonner relies on to keep
        // the biggest suppliers.
        var rows = await ctx.VentesParFournisseurSousPharmaAsync(du, au, categorie, ct);
        var noms = await NomsAsync(ctx, rows.Select(r => r.FournisseurId), ct);
        // Ticket counts come from the detailed sales facts rather than the aggregate, so they use
        // the same date range and category filter to stay consistent.
        var tickets = await ctx.NbTicketsParFournisseurSousPharmaAsync(du, au, categorie, ct);
        return rows.Select(b => new VenteFournisseurRow
        {
            FournisseurId = b.FournisseurId,
            Fournisseur = LibellesDimensions.Fournisseur(b.FournisseurId, noms),
            CA = b.CA, CoutAchat = b.CoutAchat, Marge = b.Marge, Unites = b.Unites,
            NbVentes = tickets.TryGetValue(b.FournisseurId, out var n) ? n : 0
        }).ToList();
    }

    /// <summary>CA / coût par fournisseur × mois sur la période (composition du CA fournisseur par mois).
    /// <paramref name="seulementMois"/> restreint aux lignes d'un mois précis - null = toute la période.</summary>
    public static async Task<List<VenteFournisseurMoisRow>> LireParMoisAsync(Func<AppDbContext> factory, int du, int au, CancellationToken ct = default, int? seulementMois = null)
    {
        using var ctx = factory();
        var rows = await ctx.VentesParFournisseurParMoisSousPharmaAsync(du, au, seulementMois, ct);
        var noms = await NomsAsync(ctx, rows.Select(r => r.FournisseurId), ct);
        return rows.Select(b => new VenteFournisseurMoisRow
        {
            FournisseurId = b.FournisseurId, Fournisseur = LibellesDimensions.Fournisseur(b.FournisseurId, noms),
            Annee = b.Annee, Mois = b.Mois, CA = b.CA, CoutAchat = b.CoutAchat
        }).ToList();
    }

    /// <summary>Top <paramref name="n"/> + une ligne « Autres fournisseurs (N) » regroupant le reste.</summary>
    public static List<VenteFournisseurRow> Plafonner(IReadOnlyList<VenteFournisseurRow> rows, int n)
    {
        // The limit is n + 1 rather than n, so a single leftover row is never swapped for an «
        // Autres (1) » line. With n = 10, 11 rows are returned as they are, while 12 rows become
        // 10 plus « Autres fournisseurs (2) ».
        if (rows.Count <= n + 1) return rows.ToList();
        var reste = rows.Skip(n).ToList();
        var head = rows.Take(n).ToList();
        // Guid.Empty and EstAutres mark the synthetic row. Pct is summed, so the shares still add
        // up to the same total as before.
        head.Add(new VenteFournisseurRow
        {
            FournisseurId = Guid.Empty, Fournisseur = $"{LibelleAutres} ({reste.Count})",
            CA = reste.Sum(r => r.CA), CoutAchat = reste.Sum(r => r.CoutAchat),
            Marge = reste.Sum(r => r.Marge), Unites = reste.Sum(r => r.Unites),
            Pct = reste.Sum(r => r.Pct), EstAutres = true
        });
        return head;
    }

    /// <summary>BarWidth (px) proportionnelle au CA max - pour la colonne en barres de l'écran.</summary>
    public static void Barres(IReadOnlyList<VenteFournisseurRow> rows, double maxPx = 160)
    {
        // An empty list gives max 0, and Max is never called on an empty sequence.
        var max = rows.Count > 0 ? rows.Max(r => r.CA) : 0m;
        // Each width is scaled linearly. With maxPx 160, CA 500 against a maximum of 1000 gives 80
        // px. If the maximum is not positive, every width is 0.
        foreach (var r in rows) r.BarWidth = max > 0 ? (double)(r.CA / max) * maxPx : 0;
    }

    private static Task<List<VenteFournisseurRow>> VentesParFournisseurSousPharmaAsync(this AppDbContext ctx, int du, int au, string? categorie, CancellationToken ct)
        => ctx.AggVentesFournisseurs.AsNoTracking()
            .Where(a => a.DateKey >= du && a.DateKey <= au && (categorie == null || a.CategorieProduit == categorie))
            .GroupBy(a => a.FournisseurId)
            .Select(g => new VenteFournisseurRow { FournisseurId = g.Key, CA = g.Sum(a => a.CA), CoutAchat = g.Sum(a => a.CoutAchat), Marge = g.Sum(a => a.Marge), Unites = g.Sum(a => a.Unites) })
            .OrderByDescending(r => r.CA).ToListAsync(ct);

    private static Task<Dictionary<Guid, int>> NbTicketsParFournisseurSousPharmaAsync(this AppDbContext ctx, int du, int au, string? categorie, CancellationToken ct)
        => ctx.FaitVentes.AsNoTracking()
            .Where(f => f.DateKey >= du && f.DateKey <= au && (categorie == null || f.CategorieProduit == categorie))
            .GroupBy(f => f.FournisseurId ?? Guid.Empty)
            .Select(g => new { g.Key, Nb = g.Select(f => f.SortieId).Distinct().Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Nb, ct);

    private static Task<List<VenteFournisseurMoisRow>> VentesParFournisseurParMoisSousPharmaAsync(this AppDbContext ctx, int du, int au, int? mois, CancellationToken ct)
        => ctx.AggVentesFournisseurs.AsNoTracking()
            .Where(a => a.DateKey >= du && a.DateKey <= au && (mois == null || a.DateKey / 100 % 100 == mois))
            .GroupBy(a => new { a.FournisseurId, Annee = a.DateKey / 10000, Mois = a.DateKey / 100 % 100 })
            .Select(g => new VenteFournisseurMoisRow { FournisseurId = g.Key.FournisseurId, Annee = g.Key.Annee, Mois = g.Key.Mois, CA = g.Sum(a => a.CA), CoutAchat = g.Sum(a => a.CoutAchat) })
            .ToListAsync(ct);

    private static async Task<Dictionary<Guid, string>> NomsAsync(AppDbContext ctx, IEnumerable<Guid> ids, CancellationToken ct)
    {
        // Guid.Empty is left out because it is the key for "no supplier" and for the « Autres »
        // row. When no ids are left, the database query is skipped.
        var fids = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (fids.Count == 0) return new Dictionary<Guid, string>();
        return await ctx.Fournisseurs.AsNoTracking().Where(f => fids.Contains(f.Id))
            .Select(f => new { f.Id, f.Nom }).ToDictionaryAsync(f => f.Id, f => f.Nom, ct);
    }
}
