/*
 * Tests LigneEntreeRepository lot queries. It checks which lots a supplier credit note may still
 * take back and how much stock is available for them. It checks which lots count as expired. It
 * checks that a lot is flagged as counted when an open inventory holds a line for it. Each test
 * seeds a base lot through Donnees.LotAsync and adds its own rows.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>Lots a supplier credit note may take back, the expired lots to remove, and the counted flag.</summary>
public class LigneEntreesTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Un_avoir_ne_propose_que_le_reste_des_lots_factures_du_fournisseur()
    {
        // The base lot belongs to a regularisation, not to a supplier invoice. Only the invoiced
        // lot LF is expected to be eligible.
        var (principal, _, _) = await Donnees.LotAsync(db);
        await using var ctx = db.Contexte();
        var fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE", Actif = true };
        var facture = new EntreeFournisseurSet { Fournisseur = fournisseur, Numero = "F-1", DateEntree = DateTime.Today, TypeEntree = TypeEntree.Facture };
        var avoir = new EntreeAvoirSet { Fournisseur = fournisseur, Numero = "A-1", DateEntree = DateTime.Today };
        ctx.AddRange(fournisseur, facture, avoir);
        await ctx.SaveChangesAsync();
        var produitId = ctx.Set<ProduitSet>().First().Id;
        var lot = new LigneEntreeSet { EntreeId = facture.Id, ProduitId = produitId, DepotSetId = principal.Id, Lot = "LF", Qte = 10m, PrixVente = 100m, CodeBarre = "F" + Guid.NewGuid().ToString("N")[..8], Observation = "" };
        ctx.Add(lot);
        await ctx.SaveChangesAsync();
        // Of 10 units invoiced, 3 are already on a credit note, which leaves 7. The stock row
        // holds 6 in the depot.
        ctx.AddRange(new LigneAvoirSet { EntreeAvoirSetId = avoir.Id, LigneEntreeSetId = lot.Id, Qte = 3m },
            new StockSet { LigneEntreeSetId = lot.Id, DepotSetId = principal.Id, Qte = 6m, LastModifiedStock = DateTime.Now });
        await ctx.SaveChangesAsync();
        var repo = new LigneEntreeRepository(db.Fabrique);

        var eligibles = await repo.GetLotsAvoirEligiblesAsync(fournisseur.Id);

        Assert.Equal(lot.Id, Assert.Single(eligibles).Id);
        // The eligible lot's label ends with the remaining quantity: 10 − 3 = 7.
        Assert.EndsWith("Qte 7", Assert.Single(eligibles).Value);
        // The quantity available for a credit note is expected to be the stock of 6, not the
        // remaining 7.
        Assert.Equal(6m, await repo.GetStockDisponiblePourAvoirAsync(lot.Id));
    }

    [Fact]
    public async Task Seuls_les_lots_expires_avant_aujourd_hui_sont_perimes()
    {
        var (_, _, lot) = await Donnees.LotAsync(db);
        await using (var ctx = db.Contexte())
        {
            // HIER expired yesterday and AUJ expires today, while the base lot expires in a year.
            // Only HIER is expected among the expired lots.
            ctx.AddRange(new LigneEntreeSet { EntreeId = lot.EntreeId, ProduitId = lot.ProduitId, DepotSetId = lot.DepotSetId, Lot = "HIER", Expiration = DateTime.Today.AddDays(-1), Qte = 2m, QteStock = 2m, CodeBarre = "P1" + Guid.NewGuid().ToString("N")[..8], Observation = "" },
                new LigneEntreeSet { EntreeId = lot.EntreeId, ProduitId = lot.ProduitId, DepotSetId = lot.DepotSetId, Lot = "AUJ", Expiration = DateTime.Today, Qte = 1m, CodeBarre = "P2" + Guid.NewGuid().ToString("N")[..8], Observation = "" });
            await ctx.SaveChangesAsync();
        }

        var perimes = await new LigneEntreeRepository(db.Fabrique).GetLotsPerimesAsync();

        var perime = Assert.Single(perimes);
        // The expired lot is reported with its lot, its quantity of 2 and its product's name.
        Assert.Equal(("HIER", 2m, "DOLIPRANE 1G"), (perime.Lot, perime.Qte, perime.NomCommercial));
    }

    [Fact]
    public async Task Un_lot_porte_par_un_inventaire_ouvert_est_marque_compte()
    {
        var (principal, _, lot) = await Donnees.LotAsync(db);
        await using var ctx = db.Contexte();
        var inventaire = new InventairesSet { DateOuverture = DateTime.Now };
        // A stock row for the lot is seeded, and the counted flag is read from it.
        ctx.AddRange(inventaire, new StockSet { LigneEntreeSetId = lot.Id, DepotSetId = principal.Id, Qte = 10m, LastModifiedStock = DateTime.Now });
        await ctx.SaveChangesAsync();
        // The inventory has no DateCloture, so it is open. This line ties it to the lot.
        ctx.Add(new LigneInventaireSet { InventairesSetId = inventaire.Id, DepotSetId = principal.Id, LigneEntreeSetId = lot.Id, QteAvant = 10m, QteApres = 10m, DateComptage = DateTime.Now });
        await ctx.SaveChangesAsync();

        await new LigneEntreeRepository(db.Fabrique).MarquerCompteSiInventaireOuvertAsync(lot.Id);

        // AsNoTracking reads the flag from the database rather than from the stock row this
        // context is still tracking.
        Assert.True(await ctx.Set<StockSet>().AsNoTracking().Where(s => s.LigneEntreeSetId == lot.Id).Select(s => s.IsInventoried).SingleAsync());
    }
}
