/*
 * Builds sales statistics per employee and per hour from the FaitVentes fact table, for an
 * inclusive range of integer day keys in the form DateKey produces. Each public method opens its
 * own context from the injected factory, filters fact rows by key range, and aggregates them
 * mostly in memory. It then resolves employee names through NomsAsync and NomEmploye, which label
 * a null or zero employee as unattributed. The near-expiry methods join sale lines to stock entry
 * lines to reach an expiry date, and compare it against a configured day threshold that defaults
 * to 90. Several results get a BarWidth scaled against the largest value in the list.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;

namespace DalvoNo.Modules.Statistiques.EmployesProfond;

public class EmployesProfondRepository
{
    /// <summary>
    /// Each public method calls this factory and disposes the context when it returns, so no
    /// context is shared between calls.
    /// </summary>
    private readonly Func<AppDbContext> _factory;
    public EmployesProfondRepository(Func<AppDbContext> dbContextFactory) =>
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));

    /// <summary>
    /// Packs year*10000 + month*100 + day into one integer, so the numeric order of keys follows
    /// calendar order and the du/au range filters work on plain ints; SaleDate reverses the
    /// packing.
    /// </summary>
    public static int DateKey(DateTime d) => d.Year * 10000 + d.Month * 100 + d.Day;

    /// <summary>
    /// A null employee becomes 0, so all unattributed sales form one row. Categories are matched by
    /// exact string; rows in any other category add to none of the three amounts.
    /// </summary>
    public async Task<List<MatriceEmploye>> GetMatriceAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        var ventes = await ctx.FaitVentes.AsNoTracking().Where(f => f.DateKey >= du && f.DateKey <= au)
            .Select(f => new { EmployeId = f.EmployeId ?? 0, f.CategorieProduit, CA = f.MontantNet })
            .ToListAsync(ct);

        var noms = await NomsAsync(ctx, ventes.Select(r => (int?)r.EmployeId), ct);

        return ventes.GroupBy(r => r.EmployeId)
            .Select(g => new MatriceEmploye
            {
                Employe = NomEmploye(noms, g.Key),
                CaMedicament = g.Where(x => x.CategorieProduit == "Medicament").Sum(x => x.CA),
                CaParapharmacie = g.Where(x => x.CategorieProduit == "Parapharmacie").Sum(x => x.CA),
                CaIngredient = g.Where(x => x.CategorieProduit == "Ingredient").Sum(x => x.CA),
            })
            .OrderByDescending(r => r.CaTotal)
            .ToList();
    }

    /// <summary>
    /// NbVentes counts distinct SortieId values, so a sale with several lines counts once. Only
    /// hours that have sales appear, and no sort is applied.
    /// </summary>
    public async Task<List<HeureStat>> GetProductiviteHoraireAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        var ventes = await ctx.FaitVentes.AsNoTracking().Where(f => f.DateKey >= du && f.DateKey <= au)
            .Select(f => new { Heure = f.HeureLocale, f.MontantNet, f.SortieId })
            .ToListAsync(ct);
        var grouped = ventes.GroupBy(r => r.Heure)
            .Select(g => new HeureStat
            {
                Heure = g.Key,
                CA = g.Sum(x => x.MontantNet),
                NbVentes = g.Select(x => x.SortieId).Distinct().Count(),
            }).ToList();
        var max = grouped.Count > 0 ? (double)grouped.Max(h => h.CA) : 0;
        // The busiest hour gets width 80 and the others are proportional: with a max of 1000, an
        // hour at 250 gets 20. A max of zero or less sets every width to 0 and avoids dividing by
        // zero.
        foreach (var h in grouped) h.BarWidth = max > 0 ? (double)h.CA / max * 80 : 0;
        return grouped;
    }

    public async Task<List<CrossSellEmploye>> GetCrossSellAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        var ventes = await ctx.FaitVentes.AsNoTracking().Where(f => f.DateKey >= du && f.DateKey <= au)
            .Select(f => new { f.SortieId, f.EmployeId, f.CategorieProduit })
            .ToListAsync(ct);

        // Lines are grouped by sale first, so each sale is counted once, and its employee is taken
        // from its first line. A sale counts as mixed only when it has both a Medicament line and
        // a Parapharmacie line.
        var grouped = ventes.GroupBy(r => r.SortieId)
            .Select(g => new
            {
                EmployeId = g.Select(x => x.EmployeId).FirstOrDefault(),
                HasMed = g.Any(x => x.CategorieProduit == "Medicament"),
                HasPara = g.Any(x => x.CategorieProduit == "Parapharmacie"),
            }).ToList();

        var noms = await NomsAsync(ctx, grouped.Select(s => s.EmployeId), ct);
        // The sales are then regrouped by employee, with a null employee merged into id 0.
        return grouped.GroupBy(g => g.EmployeId ?? 0)
            .Select(g => new CrossSellEmploye
            {
                Employe = NomEmploye(noms, g.Key),
                NbVentes = g.Count(),
                NbMixtes = g.Count(x => x.HasMed && x.HasPara),
            })
            .OrderByDescending(c => c.TauxCrossSell)
            .ToList();
    }

    public async Task<List<EmployeBarre>> GetBeneficeParEmployeAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // Here the grouping and sums are built into the database query rather than done in memory.
        var ventes = await ctx.FaitVentes.AsNoTracking().Where(f => f.DateKey >= du && f.DateKey <= au)
            .GroupBy(f => f.EmployeId ?? 0)
            .Select(g => new
            {
                EmployeId = g.Key,
                Marge = Math.Max(0, g.Sum(x => x.MontantNet) - g.Sum(x => x.MontantNet) * 0.7m * 0.6m),
                CA = g.Sum(x => x.MontantNet),
            })
            .ToListAsync(ct);

        var noms = await NomsAsync(ctx, ventes.Select(r => (int?)r.EmployeId), ct);
        return ventes
            .Select(r => new EmployeBarre { Employe = NomEmploye(noms, r.EmployeId),
                Valeur = r.Marge,
                ValeurSecondaire = r.CA })
            .OrderByDescending(r => r.Valeur)
            .ToList();
    }

    public async Task<List<EmployeBarre>> GetCaProchePeremptionParEmployeAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        // A threshold of zero or less falls back to 90 days.
        var seuil = DalvoNo.Modules.Configurations.Parametres.Services.ParametresCache.Current.SeuilProchePeremptionJours;
        if (seuil <= 0) seuil = 90;
        // The inner joins keep only sales whose sale line points to an entry line, and the filter
        // then drops entries with no expiry date.
        var ventes = await ctx.FaitVentes.AsNoTracking()
            .Where(f => f.DateKey >= du && f.DateKey <= au)
            .Join(ctx.LigneSorties.AsNoTracking(), f => f.LigneSortieId, l => l.Id, (f, l) => new { f.EmployeId, f.MontantNet, f.DateKey, l.LigneEntreesId })
            .Join(ctx.LigneEntrees.AsNoTracking(), x => x.LigneEntreesId, e => e.Id, (x, e) => new { x.EmployeId, x.MontantNet, x.DateKey, e.Expiration })
            .Where(x => x.Expiration != null)
            .ToListAsync(ct);

        // Valeur is the near-expiry amount and ValeurSecondaire is the amount of all sales with a
        // known expiry. Employees with no near-expiry amount are removed before the name lookup.
        var barres = ventes.GroupBy(x => x.EmployeId ?? 0)
            .Select(g => new EmployeBarre { EmployeId = g.Key,
                Valeur = g.Where(x => EstProcheALaVente(x.DateKey, x.Expiration!.Value, seuil)).Sum(x => x.MontantNet),
                ValeurSecondaire = g.Sum(x => x.MontantNet) })
            .Where(b => b.Valeur > 0)
            .ToList();
        var noms = await NomsAsync(ctx, barres.Select(b => (int?)b.EmployeId), ct);
        foreach (var b in barres) b.Employe = NomEmploye(noms, b.EmployeId);
        var classes = barres.OrderByDescending(r => r.Valeur).ToList();
        Echelle(classes);
        return classes;
    }

    public async Task<List<ProchePeremptionEmploye>> GetProchePeremptionDetailAsync(int du, int au, CancellationToken ct = default)
    {
        using var ctx = _factory();
        var seuil = DalvoNo.Modules.Configurations.Parametres.Services.ParametresCache.Current.SeuilProchePeremptionJours;
        if (seuil <= 0) seuil = 90;

        var ventes = await ctx.FaitVentes.AsNoTracking()
            .Where(f => f.DateKey >= du && f.DateKey <= au)
            .Join(ctx.LigneSorties.AsNoTracking(), f => f.LigneSortieId, l => l.Id, (f, l) => new
            {
                f.EmployeId, f.ProduitId, f.MontantNet, f.Quantite, f.DateKey,
                LigneEntreesId = l.LigneEntreesId,
            })
            .Join(ctx.LigneEntrees.AsNoTracking(), x => x.LigneEntreesId, e => e.Id, (x, e) => new
            {
                x.EmployeId, x.ProduitId, x.MontantNet, x.Quantite, x.DateKey,
                Expiration = e.Expiration, Lot = e.Lot,
            })
            .Where(x => x.Expiration != null)
            .ToListAsync(ct);

        // The near-expiry test runs in memory after loading. An empty result returns early and
        // skips the product and employee queries.
        var filtrees = ventes.Where(x => EstProcheALaVente(x.DateKey, x.Expiration!.Value, seuil)).ToList();
        if (filtrees.Count == 0) return new List<ProchePeremptionEmploye>();

        var produitIds = filtrees.Select(x => x.ProduitId).Distinct().ToList();
        // Products missing from DimProduits are shown as "—" below.
        var nomsProduits = await ctx.DimProduits.AsNoTracking()
            .Where(d => produitIds.Contains(d.ProduitId))
            .ToDictionaryAsync(d => d.ProduitId, d => d.NomCommercial, ct);

        var nomsEmployes = await NomsAsync(ctx, filtrees.Select(x => x.EmployeId), ct);

        var classes = filtrees.GroupBy(x => x.EmployeId ?? 0)
            .Select(g =>
            {
                var lignes = g
                    .Select(x =>
                    {
                        var vente = SaleDate(x.DateKey);
                        // JoursAvantPeremption is the expiry date minus the sale date. An item
                        // that expires 10 days after the sale gives 10, and an item sold after its
                        // expiry gives a negative value, because the filter only checks the upper
                        // bound. Lines are ordered soonest expiry first.
                        var peremption = DateTime.SpecifyKind(x.Expiration!.Value, DateTimeKind.Utc).Date;
                        return new ProchePeremptionLigne
                        {
                            Produit = nomsProduits.TryGetValue(x.ProduitId, out var nom) ? nom : "—",
                            Lot = x.Lot,
                            Expiration = peremption,
                            DateVente = vente,
                            JoursAvantPeremption = (int)(peremption - vente).TotalDays,
                            Quantite = x.Quantite,
                            CA = x.MontantNet,
                        };
                    })
                    .OrderBy(p => p.JoursAvantPeremption)
                    .ToList();
                return new ProchePeremptionEmploye
                {
                    EmployeId = g.Key,
                    Employe = NomEmploye(nomsEmployes, g.Key),
                    CaTotal = lignes.Sum(p => p.CA),
                    NbLignes = lignes.Count,
                    Produits = lignes,
                };
            })
            .OrderByDescending(e => e.CaTotal)
            .ToList();
        // The employee with the largest near-expiry total gets width 220, and the others get
        // proportional widths.
        var max = classes.Count > 0 ? (double)classes.Max(e => e.CaTotal) : 0;
        foreach (var item in classes)
            item.BarWidth = max > 0 ? (double)item.CaTotal / max * 220 : 0;
        return classes;
    }

    private static DateTime SaleDate(int dateKey)
    {
        // Reverses DateKey: the key divided by 10000 gives the year, the key divided by 100 modulo
        // 100 gives the month, and the key modulo 100 gives the day. A key that does not form a
        // valid date makes the DateTime constructor throw.
        var year = dateKey / 10000;
        var month = dateKey / 100 % 100;
        var day = dateKey % 100;
        return new DateTime(year, month, day);
    }

    private static bool EstProcheALaVente(int dateKey, DateTime expiration, int seuilJours)
    {
        // Only the date part of the expiry is kept. With a threshold of 90, an item expiring 90
        // days after the sale counts as near expiry and one expiring 91 days after does not. Items
        // that had already expired also count.
        var peremption = DateTime.SpecifyKind(expiration, DateTimeKind.Utc).Date;
        return peremption <= SaleDate(dateKey).AddDays(seuilJours);
    }

    private static void Echelle(List<EmployeBarre> list)
    {
        // The top Valeur gets width 260 and the others are proportional; a max of zero or less
        // sets every width to 0.
        var max = list.Count > 0 ? (double)list.Max(b => b.Valeur) : 0;
        foreach (var item in list)
            item.BarWidth = max > 0 ? (double)item.Valeur / max * 260 : 0;
    }

    private static async Task<Dictionary<int, string>> NomsAsync(
        AppDbContext ctx,
        IEnumerable<int?> ids,
        CancellationToken ct)
    {
        // Null and zero ids are dropped and duplicates are removed. If no ids remain, the method
        // returns an empty dictionary without querying. Employees with no matching row are simply
        // absent from the result.
        var list = ids.Select(i => i ?? 0).Where(i => i != 0).Distinct().ToList();
        if (list.Count == 0) return new Dictionary<int, string>();
        return await ctx.Set<EmployeSet>().AsNoTracking()
            .Where(e => list.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => (e.Nom + " " + e.Prenom).Trim(), ct);
    }

    private static string NomEmploye(Dictionary<int, string> noms, int? id)
    {
        // A null or zero id gets the unattributed label. An id missing from the dictionary, or
        // mapped to a blank name, falls back to "Employé #" followed by the id.
        var key = id.GetValueOrDefault();
        if (key == 0) return "Admin / non attribué";
        return noms.TryGetValue(key, out var nom) && !string.IsNullOrWhiteSpace(nom) ? nom : $"Employé #{key}";
    }
}
