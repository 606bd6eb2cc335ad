/*
 * Follows a customer's preparation through to being cashed on credit at the counter. The calls are
 * the ones the preparation screen and the counter sale make, in the same order. The preparation is
 * saved and then given a barcode built from its Id. The counter sale reads the pending
 * preparations with their includes and builds a sale that carries the preparation as a
 * LignePreparationVenteSet line, with its payment derived by DeriverEncaissement. The sale is
 * saved, and only then is the preparation marked as cashed. The test finishes by reading the
 * customer's balance and the preparation's flag with a fresh context.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using Microsoft.EntityFrameworkCore;

namespace Sales.Tests;

/// <summary>
/// A customer's preparation cashed at the counter on credit, through the calls the preparation
/// screen and the counter sale make, in their order (the screens themselves are WPF).
/// </summary>
[Collection(CollectionVentes.Nom)]
public class PreparationEncaisseeTests(BaseDeVentes b)
{
    [Fact]
    public async Task Une_preparation_encaissee_a_credit_laisse_la_vente_au_solde_du_client()
    {
        // The generated Ids are copied out so they can be used after the setup context is
        // disposed.
        int lot, session;
        using (var db = b.Fabrique())
        {
            var produit = new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Vaseline", Description = "", CodeBarre = "VA-" + Random.Shared.Next(1000000), Actif = true };
            var ligneEntree = new LigneEntreeSet { Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = new DepotSet { Designation = "Officine", Actif = true },
                ProduitId = produit.Id, Lot = "V1", Expiration = DateTime.Today.AddYears(1), Qte = 10, PrixVente = 750m, Net = 500m, CodeBarre = produit.CodeBarre, Observation = "" };
            var sessionSet = new SessionSet { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now };
            db.AddRange(produit, ligneEntree, sessionSet);
            await db.SaveChangesAsync();
            (lot, session) = (ligneEntree.Id, sessionSet.Id);
        }
        var client = await new Repository<ClientSet>(b.Fabrique).AddAsync(new ClientSet { Nom = "SAIDI", Prenom = "Lina", Actif = true });

        // The preparation screen: saved for the customer, then given its barcode.
        var preparations = new Repository<Preparation>(b.Fabrique);
        // 2 units × 750 = 1500, for both TotalSortie and TotalNet.
        var prep = new Preparation { ClientSetId = client.Id, SessionSetId = session, Date = DateTime.Now, Expiration = DateTime.Today.AddMonths(1), TotalSortie = 1500m, TotalNet = 1500m };
        prep.LigneSortieSets.Add(new LigneSortieSet { LigneEntreesId = lot, Lot = "V1", Qte = 2, PrixVente = 750m, TotalVente = 1500m });
        await preparations.AddAsync(prep);
        // The barcode depends on the Id, which exists only after AddAsync, so the preparation is
        // saved and then updated. Id 42 gives "L0000042".
        prep.CodeBarre = $"L{prep.Id:D7}";
        await preparations.UpdateAsync(prep);

        // The counter sale: the pending list, then the preparation sold on credit to its customer.
        var enAttente = await preparations.GetOffsetPaginatedResultsAsync(
            p => !p.EstEncaissee, "", 0, 1,
            includs: new[]
            {
                nameof(Preparation.ClientSet),
                nameof(Preparation.LigneServices),
                nameof(Preparation.LigneSortieSets),
                $"{nameof(Preparation.LigneSortieSets)}.{nameof(LigneSortieSet.LigneEntreesSet)}",
                $"{nameof(Preparation.LigneSortieSets)}.{nameof(LigneSortieSet.LigneEntreesSet)}.{nameof(LigneEntreeSet.Produit)}"
            });
        // Other tests' preparations may also be pending, so this one is picked out by its Id.
        var aEncaisser = Assert.Single(enAttente, p => p.Id == prep.Id);
        // The sale has no product lines of its own. Its net total is the amount of the preparation
        // it cashes.
        var vente = new SortieVenteLibreSet { ClientSetId = client.Id, TotalNet = aEncaisser.TotalNet };
        // The validation date is worked out from the sale's Id, its current Date and the current
        // time.
        vente.Date = DateVente.AuValider(vente.Id, vente.Date, DateTime.Now);
        vente.SessionSetId = session;
        (vente.Versement, vente.MontantTPE) = VenteLibreViewModel.DeriverEncaissement(false, vente.TotalNet, vente.Versement, 0m);
        vente.LigneServices = new List<LigneServiceVenteLibreSet>();
        // The link line records the cashed preparation and its 1500.
        vente.LignesPreparation = new List<LignePreparationVenteSet> { new() { PreparationId = aEncaisser.Id, Montant = aEncaisser.TotalNet } };
        await new Repository<SortieVenteLibreSet>(b.Fabrique).AddAsync(vente);
        // The preparation is marked as cashed only after the sale is saved, which matches the
        // counter sale's order.
        await VenteLibreViewModel.MarquerEncaisseeAsync(preparations, aEncaisser);

        using var lecture = b.Fabrique();
        // The customer's balance holds the full 1500, since the sale was on credit.
        Assert.Equal(1500m, (await lecture.Set<ClientSet>().SingleAsync(c => c.Id == client.Id)).Solde);
        Assert.True((await lecture.Set<Preparation>().SingleAsync(p => p.Id == prep.Id)).EstEncaissee);
    }
}
