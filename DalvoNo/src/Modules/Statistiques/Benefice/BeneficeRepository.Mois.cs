/*
 * Reads one year of the daily sales aggregates and folds them by month. DateKey / 10000 selects
 * the year and DateKey / 100 % 100 gives the month key, 1 to 12. Months without rows are absent
 * from the returned dictionaries. Each method opens and disposes its own context.
 */
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Statistiques.Benefice;

public partial class BeneficeRepository
{
    private async Task<Dictionary<int, (decimal Ca, decimal Achat)>> GetVentesParMoisAsync(int annee, CancellationToken ct)
    {
        using var ctx = _factory();
        return (await ctx.AggVentesJours.AsNoTracking()
                .Where(a => a.DateKey / 10000 == annee)
                .GroupBy(a => a.DateKey / 100 % 100)
                .Select(g => new { Mois = g.Key, Ca = g.Sum(a => a.CA), Achat = g.Sum(a => a.CoutAchat) })
                .ToListAsync(ct))
            .ToDictionary(x => x.Mois, x => (x.Ca, x.Achat));
    }

    /// <summary>
    /// Sums Majoration plus Fae for the Chifa channel only.
    /// </summary>
    private async Task<Dictionary<int, decimal>> GetMajorationChifaParMoisAsync(int annee, CancellationToken ct)
    {
        using var ctx = _factory();
        return await ctx.AggVentesAnalyses.AsNoTracking()
            .Where(a => a.DateKey / 10000 == annee && a.Canal == "Chifa")
            .GroupBy(a => a.DateKey / 100 % 100)
            .Select(g => new { Mois = g.Key, M = g.Sum(a => a.Majoration + a.Fae) })
            .ToDictionaryAsync(x => x.Mois, x => x.M, ct);
    }
}
