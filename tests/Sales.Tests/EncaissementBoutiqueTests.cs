/*
 * Checks that preparing an online-shop order for cashing takes units from the principal depot's
 * lots with the cheaper lots first, stops at the stock on hand, and reports both the shortage and
 * any gap between the lot price and the order's price. Each test saves a depot, a product and a
 * regularisation entry, then stocks the product in lots and stores an order whose lines are held
 * as JSON. It puts the depot in DepotsCache and reads the result of PreparerAsync. Barcodes and
 * order numbers carry a random suffix so that tests sharing the collection database do not reuse
 * the same codes.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Boutique.Services;
using DalvoNo.Modules.Configurations.Depots;
using Microsoft.EntityFrameworkCore;

namespace Sales.Tests;

/// <summary>Cashing an online-shop request serves the principal depot's lots.</summary>
[Collection(CollectionVentes.Nom)]
public class EncaissementBoutiqueTests(BaseDeVentes b)
{
    [Fact]
    public async Task Les_lots_les_moins_chers_sortent_d_abord_et_le_manque_comme_le_prix_change_sont_signales()
    {
        Guid produitId = Guid.NewGuid(), commandeId = Guid.NewGuid();
        using (var db = b.Fabrique())
        {
            var depot = new DepotSet { Designation = "Officine", Actif = true, IsPrincipale = true };
            var produit = new ParapharmacieSet { Id = produitId, NomCommercial = "Crème", Description = "", CodeBarre = "CR-" + Random.Shared.Next(100000), Actif = true };
            var entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise de stock" };
            db.AddRange(depot, produit, entree);
            await db.SaveChangesAsync();
            // The depot is saved first so that it has the Id the lot lines below point to through
            // DepotSetId. Only then is it placed in DepotsCache as the single known depot.
            DepotsCache.Set([depot]);
            db.AddRange(
                new LigneEntreeSet { EntreeId = entree.Id, ProduitId = produitId, DepotSetId = depot.Id, Lot = "CHER", Expiration = DateTime.Today.AddYears(1), Qte = 1, PrixVente = 150m, Net = 90m, CodeBarre = produit.CodeBarre + "-1", Observation = "" },
                new LigneEntreeSet { EntreeId = entree.Id, ProduitId = produitId, DepotSetId = depot.Id, Lot = "BON", Expiration = DateTime.Today.AddYears(2), Qte = 2, PrixVente = 120m, Net = 90m, CodeBarre = produit.CodeBarre + "-2", Observation = "" },
                new CommandeBoutiqueEntranteSet
                {
                    Id = commandeId, Numero = "BC-" + Random.Shared.Next(100000), NomClient = "Client web", Telephone = "0550000000", MontantIndicatif = 600m,
                    LignesJson = "[{\"produitId\":\"" + produitId + "\",\"libelleSnapshot\":\"Crème\",\"prixSnapshot\":150,\"qte\":4}]",
                });
            await db.SaveChangesAsync();
        }

        // The service gets the factory and opens its own contexts, so it reads only what the two
        // SaveChangesAsync calls above committed.
        var prep = await new BoutiqueEncaissementService(b.Fabrique).PreparerAsync(commandeId);

        // The order asks for 4 units at a snapshot price of 150. Lot BON (2 units at 120) comes
        // out before lot CHER (1 unit at 150) although it expires later, so the price decides the
        // order.
        Assert.Equal(["BON", "CHER"], prep.Lignes.Select(l => l.Lot));
        Assert.Equal([2m, 1m], prep.Lignes.Select(l => l.Qte));
        // The amount asked is 4 × 150 = 600, taken from the order's snapshot. The amount prepared
        // is 2 × 120 + 1 × 150 = 390, taken from the lots actually served.
        Assert.Equal(600m, prep.MontantDemande);
        Assert.Equal(390m, prep.MontantPrepare);
        // The number after the colon is the count of units that could be found, which is 3 against
        // the 4 asked.
        Assert.Contains(prep.Problemes, p => p.Raison.StartsWith("Stock insuffisant : 3"));
        // Lot BON's price of 120 differs from the snapshot price of 150, so it raises its own
        // problem.
        Assert.Contains(prep.Problemes, p => p.Raison.Contains("prix du lot 120"));
    }

    [Fact]
    public async Task Deux_lignes_du_meme_produit_ne_servent_pas_deux_fois_les_memes_unites()
    {
        Guid produitId = Guid.NewGuid(), commandeId = Guid.NewGuid();
        using (var db = b.Fabrique())
        {
            var depot = new DepotSet { Designation = "Officine", Actif = true, IsPrincipale = true };
            var produit = new ParapharmacieSet { Id = produitId, NomCommercial = "Savon", Description = "", CodeBarre = "SA-" + Random.Shared.Next(100000), Actif = true };
            var entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise de stock" };
            db.AddRange(depot, produit, entree);
            await db.SaveChangesAsync();
            DepotsCache.Set([depot]);
            // The same JSON line is used twice, so the order holds two separate lines of 2 units
            // each for one product that has a single lot of 3.
            var ligne = "{\"produitId\":\"" + produitId + "\",\"libelleSnapshot\":\"Savon\",\"prixSnapshot\":100,\"qte\":2}";
            db.AddRange(
                new LigneEntreeSet { EntreeId = entree.Id, ProduitId = produitId, DepotSetId = depot.Id, Lot = "L1", Expiration = DateTime.Today.AddYears(1), Qte = 3, PrixVente = 100m, Net = 60m, CodeBarre = produit.CodeBarre + "-1", Observation = "" },
                new CommandeBoutiqueEntranteSet
                {
                    Id = commandeId, Numero = "BC-" + Random.Shared.Next(100000), NomClient = "Client web", Telephone = "0550000000", MontantIndicatif = 400m,
                    LignesJson = "[" + ligne + "," + ligne + "]",
                });
            await db.SaveChangesAsync();
        }

        var prep = await new BoutiqueEncaissementService(b.Fabrique).PreparerAsync(commandeId);

        // The first line takes 2 of the 3 units. The second line gets only the 1 unit left, which
        // shows that units already given to an earlier line are not counted again.
        Assert.Equal([2m, 1m], prep.Lignes.Select(l => l.Qte));
        // 3 units × 100 = 300, while the order asked for 400.
        Assert.Equal(300m, prep.MontantPrepare);
        // The shortage reported for the second line shows the 1 unit that was still available to
        // it.
        Assert.Contains(prep.Problemes, p => p.Raison.StartsWith("Stock insuffisant : 1"));
    }
}
