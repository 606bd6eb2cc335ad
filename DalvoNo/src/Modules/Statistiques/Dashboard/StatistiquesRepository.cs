/*
 * Answers the sales dashboard from the FaitVentes fact table and the AggVentesJours daily
 * aggregate. Each public method takes an inclusive range of integer date keys built by DateKey: 5
 * March 2024 gives 2024·10000 + 3·100 + 5 = 20240305, so March is du=20240301, au=20240331. Each
 * method opens its own no-tracking context and disposes it on return. Time series are delegated to
 * TimeSeriesQuery, which is built on the same factory. The breakdowns follow one pattern: a
 * grouped sum query, a separate distinct-ticket count query, an in-memory merge by key, a sort by
 * CA, then bar widths and shares from FillBarAndPct.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;
using DalvoNo.Modules.Statistiques.Query;
using DalvoNo.Modules.Statistiques.Shared;

namespace DalvoNo.Modules.Statistiques.Dashboard;

/// <summary>
/// Lit les faits de ventes pour le tableau de bord : KPIs, séries, répartitions et classement des employés.
/// </summary>
public class StatistiquesRepository
{
    /// <summary>
    /// Called once per public method; the resulting context lives only until that method returns,
    /// because of the using declaration.
    /// </summary>
    private readonly Func<AppDbContext> _factory;
    private readonly TimeSeriesQuery _series;

    public StatistiquesRepository(Func<AppDbContext> dbContextFactory)
    {
        // The guard runs before TimeSeriesQuery is constructed, so the series helper never
        // receives a null factory.
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _series = new TimeSeriesQuery(dbContextFactory);
    }

    // ─── Commun ──────────────────────────────────────────────────────────────
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    // ─── KPIs ────────────────────────────────────────────────────────────────
    /// <summary>KPIs de la période — sommes brutes, arrondies seulement à l'affichage.</summary>
    public async Task<DashboardKpis> GetKpisAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // Grouping on the constant 1 folds every matching row into one group, so all sums come
        // back in a single server query. When no row falls in the range there is no group and
        // FirstOrDefaultAsync yields null, which is why every field below falls back to 0.
        var totaux = await ctx.FaitVentes.AsNoTracking()
            .Where(x => x.DateKey >= du && x.DateKey <= au)
            .GroupBy(x => 1)
            .Select(g => new
            {
                CA = g.Sum(x => x.MontantNet),
                Cout = g.Sum(x => x.CoutAchat),
                Marge = g.Sum(x => x.Marge),
                Unites = g.Sum(x => x.Unites),
                NbLignes = g.Count(),
            })
            .FirstOrDefaultAsync(ct);
        // NbVentes counts distinct SortieId values, while NbLignes counts rows. A three-line
        // ticket therefore adds 1 to NbVentes and 3 to NbLignes. That count runs on the same
        // context before the using disposes it.
        return new DashboardKpis
        {
            CA = Math.Round(totaux?.CA ?? 0m, 2),
            Marge = Math.Round(totaux?.Marge ?? 0m, 2),
            CoutAchat = Math.Round(totaux?.Cout ?? 0m, 2),
            Unites = totaux?.Unites ?? 0,
            NbVentes = await NbVentesDistinctesAsync(ctx, du, au, null, ct),
            NbLignes = totaux?.NbLignes ?? 0,
        };
    }

    /// <summary>
    /// A null employeId means no employee filter. An id of 0 matches the rows whose EmployeId is
    /// null, because nulls are folded to 0 in the comparison.
    /// </summary>
    private static Task<int> NbVentesDistinctesAsync(AppDbContext ctx, int du, int au, int? employeId, CancellationToken ct)
    {
        var q = ctx.FaitVentes.AsNoTracking().Where(f => f.DateKey >= du && f.DateKey <= au);
        if (employeId.HasValue) q = q.Where(f => (f.EmployeId ?? 0) == employeId.Value);
        return q.Select(f => f.SortieId).Distinct().CountAsync(ct);
    }

    /// <summary>
    /// Both series wrappers only pick the measure and the label; grouping by granularity is done
    /// entirely in TimeSeriesQuery.
    /// </summary>
    public Task<SerieResultat> GetCAAsync(int du, int au, Granularite gran, CancellationToken ct = default)
        => _series.ExecuteAsync(Mesure.CA, gran, du, au, "Chiffre d'affaires", ct: ct);

    public Task<SerieResultat> GetMargeAsync(int du, int au, Granularite gran, CancellationToken ct = default)
        => _series.ExecuteAsync(Mesure.Marge, gran, du, au, "Marge", ct: ct);

    // ─── Répartitions ────────────────────────────────────────────────────────
    /// <summary>Répartition par canal.</summary>
    public async Task<List<RepartitionCanal>> GetRepartitionCanalAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // CA and margin come from the daily aggregate, but ticket counts below come from
        // FaitVentes. A channel that appears only in FaitVentes therefore gets no row in the
        // result.
        var list = await ctx.AggVentesJours.AsNoTracking()
            .Where(a => a.DateKey >= du && a.DateKey <= au)
            .GroupBy(a => a.Canal)
            .Select(g => new RepartitionCanal
            {
                Canal = g.Key,
                CA = Math.Round(g.Sum(x => x.CA), 2),
                Marge = Math.Round(g.Sum(x => x.Marge), 2),
            })
            .ToListAsync(ct);

        var nbParCanal = await ctx.FaitVentes.AsNoTracking()
            .Where(a => a.DateKey >= du && a.DateKey <= au)
            .GroupBy(a => a.Canal)
            .Select(g => new { Canal = g.Key, Nb = g.Select(x => x.SortieId).Distinct().Count() })
            .ToListAsync(ct);

        // Matched by channel with a linear search; a channel missing from the count query gets 0
        // sales.
        foreach (var r in list)
            r.NbVentes = nbParCanal.FirstOrDefault(t => t.Canal == r.Canal)?.Nb ?? 0;

        list = list.OrderByDescending(r => r.CA).ToList();
        // For CA values of 600, 300 and 100, the bars are 160, 80 and 26.67, and the shares are
        // 60, 30 and 10 %.
        FillBarAndPct(list, r => (double)r.CA, (r, w) => r.BarWidth = w, (r, p) => r.Pct = p);
        return list;
    }

    /// <summary>Répartition par classe thérapeutique (sans classe → "Non classé").</summary>
    public async Task<List<RepartitionCategorie>> GetRepartitionCategorieAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // This only composes the query; it is executed twice below, once for the grouped sums and
        // once for distinct tickets per category.
        var ventes = from f in ctx.FaitVentes.AsNoTracking()
                     where f.DateKey >= du && f.DateKey <= au
                     select new { Vente = f, Categorie = f.CategorieProduit };

        var list = await ventes
            .GroupBy(v => v.Categorie)
            .Select(g => new RepartitionCategorie
            {
                Categorie = g.Key,
                CA = Math.Round(g.Sum(x => x.Vente.MontantNet), 2),
                Marge = Math.Round(g.Sum(x => x.Vente.Marge), 2),
                Unites = g.Sum(x => x.Vente.Unites),
            })
            .ToListAsync(ct);

        var nbParCategorie = await ventes
            .GroupBy(v => v.Categorie)
            .Select(g => new { Categorie = g.Key, Nb = g.Select(x => x.Vente.SortieId).Distinct().Count() })
            .ToListAsync(ct);

        foreach (var r in list)
            r.NbVentes = nbParCategorie.FirstOrDefault(t => t.Categorie == r.Categorie)?.Nb ?? 0;

        list = list.OrderByDescending(r => r.CA).ToList();
        FillBarAndPct(list, r => (double)r.CA, (r, w) => r.BarWidth = w, (r, p) => r.Pct = p);

        // Pareto sur la part cumulée du CA.
        double cumul = 0;
        // The shares run in descending CA order, so the row that crosses a threshold takes the
        // next class. With shares of 60, 25, 10 and 5, the running totals are 60 (A), 85 (B), 95
        // (B) and 100 (C).
        foreach (var r in list)
        {
            cumul += r.Pct;
            r.Classe = cumul <= 80 ? "A" : cumul <= 95 ? "B" : "C";
        }

        return list;
    }

    public Task<InstancesEnAttenteCa> GetInstancesEnAttenteAsync(int du, int au, CancellationToken ct = default)
        => InstancesEnAttenteCa.LireAsync(_factory, du, au, ct);

    public Task<UgVendues> GetUgVenduesAsync(int du, int au, CancellationToken ct = default)
        => UgVendues.LireAsync(_factory, du, au, ct);

    /// <summary>CA par fournisseur, plafonné aux <paramref name="top"/> premiers.</summary>
    public async Task<List<VenteFournisseurRow>> GetRepartitionFournisseurAsync(int du, int au, int top = 10, CancellationToken ct = default)
    {
        // Shares are computed over the capped list only, so they add up to 100 % across the rows
        // returned, not across all suppliers.
        var rows = await VentesParFournisseur.LireAsync(_factory, du, au, null, ct);
        var list = VentesParFournisseur.Plafonner(rows, top);
        FillBarAndPct(list, r => (double)r.CA, (r, w) => r.BarWidth = w, (r, p) => r.Pct = p);
        return list;
    }

    // ─── Spécifiques employé ─────────────────────────────────────────────────
    public async Task<DashboardKpis> GetKpisEmployeAsync(int du, int au, int employeId, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // Same aggregation as GetKpisAsync, with an employee filter. Passing 0 selects the sales
        // that have no employee.
        var totaux = await ctx.FaitVentes.AsNoTracking()
            .Where(x => x.DateKey >= du && x.DateKey <= au && (x.EmployeId ?? 0) == employeId)
            .GroupBy(x => 1)
            .Select(g => new
            {
                CA = g.Sum(x => x.MontantNet),
                Cout = g.Sum(x => x.CoutAchat),
                Marge = g.Sum(x => x.Marge),
                Unites = g.Sum(x => x.Unites),
                NbLignes = g.Count(),
            })
            .FirstOrDefaultAsync(ct);
        return new DashboardKpis
        {
            CA = Math.Round(totaux?.CA ?? 0m, 2),
            Marge = Math.Round(totaux?.Marge ?? 0m, 2),
            CoutAchat = Math.Round(totaux?.Cout ?? 0m, 2),
            Unites = totaux?.Unites ?? 0,
            NbVentes = await NbVentesDistinctesAsync(ctx, du, au, employeId, ct),
            NbLignes = totaux?.NbLignes ?? 0,
        };
    }

    public Task<SerieResultat> GetCAEmployeAsync(int du, int au, Granularite gran, int employeId, CancellationToken ct = default)
        => _series.ExecuteEmployeAsync(Mesure.CA, gran, du, au, employeId, "Chiffre d'affaires", ct);

    public Task<SerieResultat> GetMargeEmployeAsync(int du, int au, Granularite gran, int employeId, CancellationToken ct = default)
        => _series.ExecuteEmployeAsync(Mesure.Marge, gran, du, au, employeId, "Marge", ct);

    public async Task<List<RepartitionCategorie>> GetRepartitionCategorieEmployeAsync(int du, int au, int employeId, CancellationToken ct = default)
    {
        // Mirrors GetRepartitionCategorieAsync, including the Pareto classes, but only over this
        // employee's lines, so the shares and classes are relative to that employee's own CA.
        using var ctx = _factory();
        var ventes = from f in ctx.FaitVentes.AsNoTracking()
                     where f.DateKey >= du && f.DateKey <= au && (f.EmployeId ?? 0) == employeId
                     select new { Vente = f, Categorie = f.CategorieProduit };

        var list = await ventes
            .GroupBy(v => v.Categorie)
            .Select(g => new RepartitionCategorie
            {
                Categorie = g.Key,
                CA = Math.Round(g.Sum(x => x.Vente.MontantNet), 2),
                Marge = Math.Round(g.Sum(x => x.Vente.Marge), 2),
                Unites = g.Sum(x => x.Vente.Unites),
            })
            .ToListAsync(ct);

        var nbParCategorie = await ventes
            .GroupBy(v => v.Categorie)
            .Select(g => new { Categorie = g.Key, Nb = g.Select(x => x.Vente.SortieId).Distinct().Count() })
            .ToListAsync(ct);

        foreach (var r in list)
            r.NbVentes = nbParCategorie.FirstOrDefault(t => t.Categorie == r.Categorie)?.Nb ?? 0;

        list = list.OrderByDescending(r => r.CA).ToList();
        FillBarAndPct(list, r => (double)r.CA, (r, w) => r.BarWidth = w, (r, p) => r.Pct = p);

        double cumul = 0;
        foreach (var r in list)
        {
            cumul += r.Pct;
            r.Classe = cumul <= 80 ? "A" : cumul <= 95 ? "B" : "C";
        }

        return list;
    }

    /// <summary>
    /// Classement des employés sur les ventes. Les ventes sans employé (EmployeId = 0)
    /// apparaissent sous "Admin / non attribué".
    /// </summary>
    public async Task<List<LeaderboardLigne>> GetLeaderboardAsync(int du, int au, Mesure mesure, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // Null employees fold into key 0, giving one row for all unassigned sales. The rows are
        // ranked by the chosen measure further down.
        var rows = await ctx.FaitVentes.AsNoTracking()
            .Where(f => f.DateKey >= du && f.DateKey <= au)
            .GroupBy(f => f.EmployeId ?? 0)
            .Select(g => new
            {
                EmployeId = g.Key,
                CA = g.Sum(x => x.MontantNet),
                Marge = g.Sum(x => x.Marge),
                Unites = g.Sum(x => x.Unites),
                NbLignes = g.Count(),
            })
            .ToListAsync(ct);
        // An empty range returns early, which skips the ticket and name queries.
        if (rows.Count == 0) return new();

        // Uses the same null-to-0 folding as the grouping above, so every row's EmployeId is found
        // as a key here.
        var ticketsParEmploye = await ctx.FaitVentes.AsNoTracking()
            .Where(f => f.DateKey >= du && f.DateKey <= au)
            .GroupBy(f => f.EmployeId ?? 0)
            .Select(g => new { EmployeId = g.Key, Nb = g.Select(x => x.SortieId).Distinct().Count() })
            .ToDictionaryAsync(x => x.EmployeId, x => x.Nb, ct);

        // Key 0 is left out of the name lookup because it is always labeled with fixed text.
        var ids = rows.Select(r => r.EmployeId).Where(id => id != 0).ToList();
        var nameMap = new Dictionary<int, string>();
        if (ids.Count > 0)
        {
            // Last name and first name are joined and trimmed, so a missing first name leaves just
            // the last name. When both are empty, the blank result falls back to Employé #id.
            var noms = await ctx.Set<EmployeSet>().AsNoTracking().Where(e => ids.Contains(e.Id))
                .Select(e => new EmployeItem { Id = e.Id, Nom = ((e.Nom ?? "") + " " + (e.Prenom ?? "")).Trim() }).ToListAsync(ct);
            nameMap = noms.ToDictionary(n => n.Id, n => n.Nom);
        }
        // Every measure other than Marge ranks by CA. The FillBarAndPct call passes an empty share
        // setter, so Pct is never filled for leaderboard rows.
        var lignes = rows.Select(r => new LeaderboardLigne
        {
            EmployeId = r.EmployeId,
            Nom = r.EmployeId == 0
                ? "Admin / non attribué"
                : nameMap.TryGetValue(r.EmployeId, out var nom) && !string.IsNullOrWhiteSpace(nom) ? nom : $"Employé #{r.EmployeId}",
            CA = r.CA,
            Marge = r.Marge,
            Unites = r.Unites,
            NbVentes = ticketsParEmploye.TryGetValue(r.EmployeId, out var n) ? n : 0,
            NbLignes = r.NbLignes,
        }).OrderByDescending(l => mesure == Mesure.Marge ? l.Marge : l.CA).ToList();

        // Bars are relative to the maximum of the chosen metric.
        FillBarAndPct(lignes, l => (double)(mesure == Mesure.Marge ? l.Marge : l.CA), (l, w) => l.BarWidth = w, (l, p) => { });
        return lignes;
    }

    /// <summary>Barres (proportionnelles au max de la métrique) +
    /// parts (% du total de la métrique).</summary>
    private static void FillBarAndPct<T>(IReadOnlyList<T> items, Func<T, double> val, Action<T, double> setBar, Action<T, double> setPct, double maxPx = 160)
    {
        // The guard avoids calling Max on an empty list. When the maximum or the total is not
        // positive, every width or share is set to 0.
        double max = items.Count > 0 ? items.Max(val) : 0;
        double total = items.Sum(val);
        foreach (var it in items)
        {
            // The largest value gets maxPx and the others scale linearly; for example, with max
            // 400, a value of 100 gets 40.
            setBar(it, max > 0 ? val(it) / max * maxPx : 0);
            setPct(it, total > 0 ? val(it) / total * 100.0 : 0);
        }
    }
}
