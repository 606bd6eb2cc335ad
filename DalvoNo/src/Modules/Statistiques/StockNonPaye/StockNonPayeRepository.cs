/*
 * Computes, for each supplier, how much of the purchase value of current stock is still covered by
 * the supplier's unpaid balance. The first query groups positive-quantity stock from supplier
 * entries by supplier. The second loads those suppliers whose Solde is positive. The split into
 * unpaid, paid and off-stock debt is then done in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

namespace DalvoNo.Modules.Statistiques.StockNonPaye;

public class StockNonPayeRepository
{
    /// <summary>
    /// A new context is created on each call and disposed when the method ends.
    /// </summary>
    private readonly Func<AppDbContext> _factory;

    public StockNonPayeRepository(Func<AppDbContext> dbContextFactory)
    {
        _factory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>Fournisseurs ayant du stock et de la dette non soldée. La part de la valeur d'achat du stock couverte par la dette est « non payée », le reste est « payé ».</summary>
    public async Task<List<StockNonPayeRow>> GetStockNonPayeParFournisseurAsync(CancellationToken ct = default)
    {
        using var ctx = _factory();

        // Stock value is Qte × PrixHt × (1 + Tva), summed per supplier; lines with zero or
        // negative quantity, or from non-supplier entries, are excluded.
        var stocks = await ctx.Stock
            .Where(s => s.LigneEntreeSet!.Entree is EntreeFournisseurSet && s.Qte > 0)
            .Select(s => new { ((EntreeFournisseurSet)s.LigneEntreeSet!.Entree).FournisseurId, ValeurAchat = s.Qte * s.LigneEntreeSet.PrixHt * (1m + s.LigneEntreeSet.Tva), s.Qte })
            .GroupBy(x => x.FournisseurId)
            .Select(g => new { FournisseurId = g.Key, ValeurAchat = g.Sum(x => x.ValeurAchat), Qte = g.Sum(x => x.Qte) })
            .ToListAsync(ct);

        // The local id list is used in Contains so that only suppliers that have stock are loaded.
        var idsAvecStock = stocks.Select(x => x.FournisseurId).ToList();
        var stockMap = stocks.ToDictionary(x => x.FournisseurId);

        var rows = await ctx.Fournisseurs
            .Where(f => idsAvecStock.Contains(f.Id) && f.Solde > 0)
            .Select(f => new
            {
                f.Id,
                f.Nom,
                f.Solde
            })
            .ToListAsync(ct);

        var result = new List<StockNonPayeRow>();
        foreach (var f in rows)
        {
            decimal valeurAchat = stockMap.TryGetValue(f.Id, out var s) ? s.ValeurAchat : 0m;
            decimal qteStock = stockMap.TryGetValue(f.Id, out var s2) ? s2.Qte : 0m;

            decimal dette = Math.Max(f.Solde, 0m);
            // The debt is assumed to cover stock first: with a stock value of 1000 and a debt of
            // 1500, nonPaye is 1000, paye 0, horsStock 500 and pct 100; with a debt of 300, it is
            // 300, 700, 0 and 30.
            decimal nonPaye = Math.Min(dette, valeurAchat);
            decimal paye = valeurAchat - nonPaye;
            decimal horsStock = dette - nonPaye;
            decimal pct = valeurAchat > 0m ? (nonPaye / valeurAchat) * 100m : 0m;

            result.Add(new StockNonPayeRow
            {
                Fournisseur = string.IsNullOrWhiteSpace(f.Nom) ? "(sans nom)" : f.Nom,
                ValeurStockAchat = valeurAchat,
                Dette = dette,
                StockNonPaye = nonPaye,
                StockPaye = paye,
                DetteHorsStock = horsStock,
                PctNonPaye = pct,
                QteStock = qteStock
            });
        }
        // The result is ordered by largest unpaid stock, ties broken by stock value.
        return result
            .OrderByDescending(r => r.StockNonPaye)
            .ThenByDescending(r => r.ValeurStockAchat)
            .ToList();
    }
}
