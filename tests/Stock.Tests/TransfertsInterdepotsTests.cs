/*
 * Validates and cancels transfers between depots through TransfertInterdepotRepository. The helper
 * creates a transfer of the seeded lot from the seeded main depot to the annex.
 * SaveLignesAndTransactions writes its lines with a paired out and in movement, and
 * AnnulerTransfert reverses those movements.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.TransfertsInterdepots;

namespace Stock.Tests;

/// <summary>Transfers between depots.</summary>
public class TransfertsInterdepotsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    private async Task<(TransfertInterdepotRepository repo, TransfertInterdepotSet transfert, LigneEntreeSet lot)> TransfertAsync()
    {
        var (principal, annexe, lot) = await Donnees.LotAsync(db);
        var repo = new TransfertInterdepotRepository(db.Fabrique);
        // AddAsync returns the saved transfer, whose Id and depot ids the tests use afterwards.
        var transfert = await repo.AddAsync(new TransfertInterdepotSet { DepotSourceId = principal.Id, DepotDestinationId = annexe.Id, Date = DateTime.Now, Observations = "" });
        return (repo, transfert!, lot);
    }

    [Fact]
    public async Task Valider_un_transfert_sort_le_lot_du_depot_source_et_l_entre_dans_la_destination()
    {
        var (repo, transfert, lot) = await TransfertAsync();

        // One line of 3 must give -3 TRANSFER_OUT in the source, +3 TRANSFER_IN in the
        // destination, and a single stored line.
        await repo.SaveLignesAndTransactions(transfert, [new LigneTransfertDto { LigneEntreeSetId = lot.Id, Qte = 3m, PrixVente = 250m }]);

        await using var ctx = db.Contexte();
        var mouvements = await ctx.Set<StockTransaction>().Where(t => t.LigneEntreeId == lot.Id).ToListAsync();
        Assert.Contains(mouvements, t => t.DepotSetId == transfert.DepotSourceId && t.Qte == -3m && t.StockTransactionType == StockTransactionType.TRANSFER_OUT);
        Assert.Contains(mouvements, t => t.DepotSetId == transfert.DepotDestinationId && t.Qte == 3m && t.StockTransactionType == StockTransactionType.TRANSFER_IN);
        Assert.Single(await ctx.Set<LigneTransfertInterdepotSet>().Where(l => l.TransfertInterdepotSetId == transfert.Id).ToListAsync());
    }

    [Fact]
    public async Task Un_transfert_valide_ne_se_valide_pas_une_seconde_fois()
    {
        var (repo, transfert, lot) = await TransfertAsync();
        LigneTransfertDto[] lignes = [new LigneTransfertDto { LigneEntreeSetId = lot.Id, Qte = 1m }];
        await repo.SaveLignesAndTransactions(transfert, lignes);

        // Saving lines again for a transfer that is already validated throws instead of moving the
        // stock a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.SaveLignesAndTransactions(transfert, lignes));
    }

    [Fact]
    public async Task Annuler_rend_la_quantite_au_depot_source_une_seule_fois()
    {
        var (repo, transfert, lot) = await TransfertAsync();
        await repo.SaveLignesAndTransactions(transfert, [new LigneTransfertDto { LigneEntreeSetId = lot.Id, Qte = 2m }]);

        await repo.AnnulerTransfert(transfert.Id);
        // The second call must change nothing: the source sums to -2 + 2 = 0 and the destination
        // to 2 - 2 = 0, whereas reversing twice would leave the source at +2 and the destination
        // at -2.
        await repo.AnnulerTransfert(transfert.Id);

        await using var ctx = db.Contexte();
        var source = await ctx.Set<StockTransaction>().Where(t => t.LigneEntreeId == lot.Id && t.DepotSetId == transfert.DepotSourceId).SumAsync(t => t.Qte);
        var destination = await ctx.Set<StockTransaction>().Where(t => t.LigneEntreeId == lot.Id && t.DepotSetId == transfert.DepotDestinationId).SumAsync(t => t.Qte);
        Assert.Equal(0m, source);
        Assert.Equal(0m, destination);
        Assert.True((await ctx.Set<TransfertInterdepotSet>().SingleAsync(t => t.Id == transfert.Id)).IsAnnule);
    }
}
