/*
 * Runs against one seeded lot. LotAsync creates a depot, a product, a regularisation receipt and a
 * lot of 10 with 8 left. It also writes the matching trace: a +10 regularisation transaction, a −2
 * adjustment transaction and the adjustment record. The block test sets, lists and lifts a sale
 * block on that lot. The trace test rebuilds its movements and balance. The last test seeds two
 * DCIs and their interactions, initialises the module in a container filled as startup fills it,
 * and reads the cache.
 */
using Microsoft.EntityFrameworkCore;
using Prism.Ioc;
using Prism.Unity;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Produits.Blocages;
using DalvoNo.Modules.Produits.DCIInteractions;
using DalvoNo.Modules.Produits.Trace;
using DalvoNo.Modules.Sorties.LignesSorties;
using DalvoNo.Setup;

namespace Produits.Tests;

/// <summary>
/// Sale blocks on a lot, the stock trace of its product, and the drug-interaction
/// cache as its module starts it.
/// </summary>
[Collection("pg")]
public class BlocagesTraceTests(PgDatabase pg)
{
    /// <summary>A product with one lot of 10 received by a regularisation, then 2 adjusted out.</summary>
    private async Task<LigneEntreeSet> LotAsync()
    {
        await using var ctx = pg.Fabrique();
        var depot = new DepotSet { Designation = "Pharmacie", Actif = true, IsPrincipale = true };
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "DOLIPRANE 1G", Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true, QteStock = 8m };
        var entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" };
        ctx.AddRange(depot, produit, entree);
        await ctx.SaveChangesAsync();
        // Qte is 10 received, and QteStock 8 matches both the product's stock and the transaction
        // sum 10 − 2.
        var lot = new LigneEntreeSet { EntreeId = entree.Id, ProduitId = produit.Id, DepotSetId = depot.Id, Lot = "L1", Qte = 10m, QteStock = 8m, CodeBarre = "LOT-" + produit.CodeBarre, Observation = "" };
        ctx.Add(lot);
        await ctx.SaveChangesAsync();
        // The adjustment is dated one hour after the receipt, so it comes second in the trace.
        ctx.AddRange(
            new StockTransaction { LigneEntreeId = lot.Id, DepotSetId = depot.Id, Qte = 10m, LastModified = DateTime.Today, StockTransactionType = StockTransactionType.REGULARISATION },
            new StockTransaction { LigneEntreeId = lot.Id, DepotSetId = depot.Id, Qte = -2m, LastModified = DateTime.Today.AddHours(1), StockTransactionType = StockTransactionType.ADJUSTMENT_STOCK },
            new AjustementStockSet { LigneEntreeSetId = lot.Id, DepotSetId = depot.Id, Date = DateTime.Today.AddHours(1), QteAvant = 10m, QteApres = 8m, QteDiff = -2m, Motif = "Casse" });
        await ctx.SaveChangesAsync();
        return lot;
    }

    [Fact]
    public async Task Un_blocage_de_lot_se_pose_se_liste_et_se_leve()
    {
        var lot = await LotAsync();
        var repo = new BlocagesVenteRepository(pg.Fabrique);

        // No product Id sets the block on the lot. The reason is padded with spaces and threshold
        // 4 is used here.
        var id = await repo.EnregistrerAsync(null, lot.Id, 4m, "  Rappel  ");
        // A second save on the same lot returns the same Id, so the block is updated to threshold
        // 5, not duplicated.
        Assert.Equal(id, await repo.EnregistrerAsync(null, lot.Id, 5m, "Rappel"));

        var situation = await repo.LireLotAsync(lot.Id);
        Assert.Equal((5m, "Rappel"), (situation!.BlocageLot!.Seuil, situation.BlocageLot.Motif));
        Assert.Null(situation.BlocageProduit);
        // The listing below shows 3 available (stock 8 minus threshold 5), so asking for 4 is
        // refused.
        Assert.NotNull(RegleBlocageVente.Refus(4m, situation.BlocageLot, 8m, null, 8m, situation.NomProduit, situation.CodeBarre));

        var ligne = Assert.Single((await repo.ListerAsync()).Where(l => l.Id == id));
        // The label joins the product name and the lot, and Disponible is 8 − 5 = 3.
        Assert.Equal(("DOLIPRANE 1G — lot L1", lot.ProduitId, 8m, 3m), (ligne.Produit, ligne.ProduitId, ligne.Stock, ligne.Disponible));

        // Lifting the block returns true, and the lot then reads with no block.
        Assert.True(await repo.LeverAsync(id));
        Assert.Null((await repo.LireCiblesAsync(lot.Id))!.BlocageLot);
        // Giving both a product and a lot with no threshold and no reason throws
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => repo.EnregistrerAsync(lot.ProduitId, lot.Id, null, null));
    }

    [Fact]
    public async Task La_trace_d_un_produit_recompose_ses_mouvements_et_leur_solde()
    {
        var lot = await LotAsync();
        var repo = new TraceStockRepository(pg.Fabrique);

        // The single lot is reported with the Regularisation nature of its receipt.
        var d = await repo.ChargerAsync(lot.ProduitId);
        Assert.Equal(NatureEntree.Regularisation, Assert.Single(d!.Lots).NatureEntree);
        // Two movements (+10 then −2) are composed, and the running product balance ends at 8.
        var mouvements = TraceStock.Composer(d.Lots, d.Transactions, d.Sorties, d.Avoirs, d.Ajustements, d.Depots);
        Assert.Equal(2, mouvements.Count);
        Assert.Equal(8m, mouvements[^1].SoldeProduit);
        // Controler finds nothing, because the lot's stock equals the sum of its transactions.
        Assert.Empty(TraceStock.Controler(d.Lots, d.Transactions));
        // An unknown product Id loads as null.
        Assert.Null(await repo.ChargerAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Le_module_des_interactions_branche_le_cache_sur_la_base()
    {
        await using (var ctx = pg.Fabrique())
        {
            // Fixed Ids let the cache lookup below name the pair directly.
            var a = new DCI { Id = 9001, Code = "A1", Nom = "Warfarine" };
            var b = new DCI { Id = 9002, Code = "B1", Nom = "Aspirine" };
            ctx.AddRange(a, b);
            await ctx.SaveChangesAsync();
            // The pair is stored in both orders with different severities. The lookup in the order
            // 9002, 9001 expects the severity of the row stored in that same order.
            ctx.AddRange(
                new DCIInteraction { Id = 9101, DCIAId = a.Id, DCIBId = b.Id, Severity = InteractionSeverity.PRECAUTION_EMPLOI },
                new DCIInteraction { Id = 9102, DCIAId = b.Id, DCIBId = a.Id, Severity = InteractionSeverity.CONTRE_INDICATION });
            await ctx.SaveChangesAsync();
        }
        // The container is filled by the same startup registrations as the application.
        var conteneur = new UnityContainerExtension();
        InscriptionsDemarrage.Enregistrer(conteneur, new ApplicationSettings());
        // As EmployesModule.RegisterTypes does (the audit interceptor of the contexts needs it).
        conteneur.RegisterSingleton<DalvoNo.Core.Security.Services.ISecurityRoleProvider, DalvoNo.Modules.Employes.Services.EmployeRoleProvider>();
        // The module must be initialised before ChargerAsync, because that step connects the cache
        // to the database.
        new DCIInteractionsModule().OnInitialized(conteneur);

        await DciInteractionsCache.ChargerAsync();

        Assert.True(DciInteractionsCache.TryGet(9002, 9001, out var paire));
        Assert.Equal(InteractionSeverity.CONTRE_INDICATION, paire.Severity);
    }
}
