/*
 * Tests inventory counting against the per-class PostgreSQL database. InventaireAsync seeds a lot
 * holding 10 units in the principal depot, sets the lot's net price to 100 and opens an inventory.
 * Each test then counts or reverses through LignesInventaireRepository. StockAsync reads the stock
 * back as the sum of the stock transactions for that lot and depot, so every adjustment shows up
 * as one more transaction in that sum.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Inventaires;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>Counting a lot adjusts its stock by the gap, the journal line carries it, and a reversal gives it back.</summary>
public class ComptageInventaireTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    private async Task<(LignesInventaireRepository lignes, InventaireRepository inventaires, int inventaireId, DepotSet depot, LigneEntreeSet lot)> InventaireAsync()
    {
        var (principal, _, lot) = await Donnees.LotAsync(db);
        await using (var ctx = db.Contexte())
        {
            // One regularisation transaction of 10 gives the lot its starting stock. StockAsync
            // adds any later adjustment transactions to this one.
            ctx.Add(new StockTransaction { DepotSetId = principal.Id, LigneEntreeId = lot.Id, Qte = 10m, LastModified = DateTime.Now, StockTransactionType = StockTransactionType.REGULARISATION });
            // ExecuteUpdateAsync writes Net straight to the database, outside the change tracker.
            // That unit value of 100 drives TotalDiff: a gap of -3 gives -300.
            await ctx.Set<LigneEntreeSet>().Where(l => l.Id == lot.Id).ExecuteUpdateAsync(u => u.SetProperty(l => l.Net, 100m));
            // This persists only the added transaction, because the Net update above has already
            // run.
            await ctx.SaveChangesAsync();
        }
        var inventaires = new InventaireRepository(db.Fabrique);
        var inventaire = await inventaires.AddAsync(new InventairesSet { DateOuverture = DateTime.Now });
        return (new LignesInventaireRepository(db.Fabrique), inventaires, inventaire!.Id, principal, lot);
    }

    private Task<decimal> StockAsync(DepotSet depot, LigneEntreeSet lot)
    {
        var ctx = db.Contexte();
        // Sums every transaction for this lot and depot. For example, a start of 10 plus an
        // adjustment of -3 reads 7.
        return ctx.Set<StockTransaction>().Where(t => t.LigneEntreeId == lot.Id && t.DepotSetId == depot.Id).SumAsync(t => t.Qte);
    }

    [Fact]
    public async Task Un_comptage_ajuste_le_stock_et_l_inventaire_se_cloture()
    {
        var (lignes, inventaires, inventaireId, depot, lot) = await InventaireAsync();

        // Counting 7 against 10 is expected to give before 10, after 7, gap -3 and total -3 × 100
        // = -300.
        var r = await lignes.ValiderComptageLotAsync(inventaireId, depot.Id, new LigneStockDto { Id = lot.Id, ProduitId = lot.ProduitId }, 7m);
        // Closing is expected to carry the -300 onto the inventory's TotalDiff and set its
        // DateCloture.
        await inventaires.CloturerInventaireAsync(inventaireId);

        Assert.Equal((10m, 7m, -3m, -300m), (r.QteAvant, r.QteApres, r.QteDiff, r.TotalDiff));
        Assert.Equal(7m, await StockAsync(depot, lot));
        await using var ctx = db.Contexte();
        var inventaire = await ctx.Set<InventairesSet>().SingleAsync(i => i.Id == inventaireId);
        Assert.Equal(-300m, inventaire.TotalDiff);
        Assert.NotNull(inventaire.DateCloture);
    }

    [Fact]
    public async Task Annuler_un_ajustement_rend_le_stock_et_un_ecart_nul_ne_s_annule_pas()
    {
        var (lignes, _, inventaireId, depot, lot) = await InventaireAsync();
        var dto = new LigneStockDto { Id = lot.Id, ProduitId = lot.ProduitId };
        // The first count of 12 moves the stock from 10 to 12, a gap of +2.
        await lignes.ValiderComptageLotAsync(inventaireId, depot.Id, dto, 12m);
        // The second count of 12 finds 12 already there, so it records a line with a zero gap.
        // Ordering by Id below puts the +2 line first.
        await lignes.ValiderComptageLotAsync(inventaireId, depot.Id, dto, 12m);
        await using var ctx = db.Contexte();
        var comptages = await ctx.Set<LigneInventaireSet>().Where(l => l.InventairesSetId == inventaireId).OrderBy(l => l.Id).ToListAsync();

        // Reversing the +2 line brings the stock back to 10, and the test expects a returned total
        // of 0.
        var total = await lignes.AnnulerAjustementAsync(comptages[0].Id);

        Assert.Equal(10m, await StockAsync(depot, lot));
        Assert.Equal(0m, total);
        // A line whose gap is zero cannot be reversed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => lignes.AnnulerAjustementAsync(comptages[1].Id));
    }

    [Fact]
    public async Task Un_ajustement_annule_quitte_le_detail_et_ne_s_annule_pas_deux_fois()
    {
        var (lignes, _, inventaireId, depot, lot) = await InventaireAsync();
        await lignes.ValiderComptageLotAsync(inventaireId, depot.Id, new LigneStockDto { Id = lot.Id, ProduitId = lot.ProduitId }, 12m);
        await using var ctx = db.Contexte();
        var comptage = await ctx.Set<LigneInventaireSet>().SingleAsync(l => l.InventairesSetId == inventaireId);

        await lignes.AnnulerAjustementAsync(comptage.Id);

        // A second reversal of the same line throws, and the stock stays at 10.
        await Assert.ThrowsAsync<InvalidOperationException>(() => lignes.AnnulerAjustementAsync(comptage.Id));
        Assert.Equal(10m, await StockAsync(depot, lot));
        // The reversed line no longer belongs to the inventory's lines.
        Assert.Empty(await ctx.Set<LigneInventaireSet>().Where(l => l.InventairesSetId == inventaireId).ToListAsync());
    }

    [Fact]
    public async Task Un_lot_d_un_autre_produit_est_refuse_sans_mouvement()
    {
        var (lignes, _, inventaireId, depot, lot) = await InventaireAsync();

        // The DTO names a product that is not the lot's, so the count is refused and the stock
        // stays at 10.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            lignes.ValiderComptageLotAsync(inventaireId, depot.Id, new LigneStockDto { Id = lot.Id, ProduitId = Guid.NewGuid(), NomCommercial = "AUTRE" }, 3m));
        Assert.Equal(10m, await StockAsync(depot, lot));
    }
}
