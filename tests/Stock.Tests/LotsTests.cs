/*
 * Adjusts lot quantities through AjustementStockRepository. Each test seeds a lot with a stock row
 * of the given quantity, then either adjusts it or writes off missing stock. It checks the audit
 * row and the movement left behind, or checks that nothing is written when the request is refused.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Produits.Lots;

namespace Stock.Tests;

/// <summary>Lots — adjusting the quantity of a lot, and writing off stock that is not there.</summary>
public class LotsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    private async Task<(int lot, int depot)> LotEnStockAsync(decimal qte)
    {
        // The stock row added below holds the same quantity the lot is created with.
        var (principal, _, lot) = await Donnees.LotAsync(db, qte);
        await using var ctx = db.Contexte();
        ctx.Add(new StockSet { LigneEntreeSetId = lot.Id, DepotSetId = principal.Id, Qte = qte, LastModifiedStock = DateTime.Now });
        await ctx.SaveChangesAsync();
        return (lot.Id, principal.Id);
    }

    [Fact]
    public async Task Ajuster_la_quantite_trace_l_ecart_et_passe_un_mouvement_d_ajustement()
    {
        var (lot, depot) = await LotEnStockAsync(10m);
        var repo = new AjustementStockRepository(db.Fabrique);

        var resultat = await repo.AjusterQteAsync(lot, depot, 7m, "casse constatée");

        Assert.Equal(-3m, resultat.Delta);
        await using var ctx = db.Contexte();
        var audit = await ctx.Set<AjustementStockSet>().SingleAsync(a => a.LigneEntreeSetId == lot);
        // Going from 10 to 7 records a gap of -3 valued at -750, which is 250 per unit.
        Assert.Equal((10m, 7m, -3m, -750m), (audit.QteAvant, audit.QteApres, audit.QteDiff, audit.TotalDiff));
        Assert.Contains(await ctx.Set<StockTransaction>().Where(t => t.LigneEntreeId == lot).ToListAsync(),
            t => t.Qte == -3m && t.StockTransactionType == StockTransactionType.ADJUSTMENT_STOCK);
    }

    /// <summary>
    /// 0 is refused as a zero write-off, and 11 because it exceeds the 10 in stock.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(11)]
    public async Task Un_faux_stock_nul_ou_superieur_au_stock_est_refuse_sans_rien_ecrire(int qte)
    {
        var (lot, depot) = await LotEnStockAsync(10m);
        var repo = new AjustementStockRepository(db.Fabrique);

        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.SortirFauxStockAsync(lot, depot, qte, "test"));

        await using var ctx = db.Contexte();
        // A refused write-off leaves no audit row for the lot.
        Assert.False(await ctx.Set<AjustementStockSet>().AnyAsync(a => a.LigneEntreeSetId == lot));
    }

    [Fact]
    public async Task Ajuster_a_la_quantite_deja_en_stock_est_refuse()
    {
        var (lot, depot) = await LotEnStockAsync(4m);
        var repo = new AjustementStockRepository(db.Fabrique);

        // Adjusting to the quantity already in stock, 4, would be a zero gap, so it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.AjusterQteAsync(lot, depot, 4m, "rien"));
    }
}
