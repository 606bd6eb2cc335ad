/*
 * Runs OrdonnancierService on counter sales and instances saved through the same generic
 * Repository the screens use. Covered are the detection of psychotrope lines, their register
 * numbers and how those numbers hold or move, the missing-documents counter, cancellation, and the
 * psychotrope flag seen when a lot is scanned. LotAsync creates a product with one lot of 10, and
 * VenteComptoirAsync sells one unit of each lot id it is given in a new till session. Because the
 * database is shared with other tests, counts are compared with a reading taken before each
 * action.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Sorties.Instances;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;
using Microsoft.EntityFrameworkCore;

namespace Sales.Tests;

/// <summary>Counter sales and instances saved as their screens save them, then numbered in the controlled-drug register.</summary>
[Collection(CollectionVentes.Nom)]
public class OrdonnancierTests(BaseDeVentes b)
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own service
    /// over the shared factory.
    /// </summary>
    private readonly OrdonnancierService _service = new(new OrdonnancierPhotoRepository(), b.Fabrique);

    /// <summary>A lot of a medicine whose DCI is on list I (or of a shop product when psychotrope is false).</summary>
    private async Task<int> LotAsync(bool psychotrope)
    {
        // All of the setup is saved with one context and a single SaveChangesAsync.
        using var db = b.Fabrique();
        var id = Guid.NewGuid();
        // The medicine reuses the first Forme found. A Forme with Id 1 is added only when none
        // exists, so that FormeId always points to a saved row.
        ProduitSet produit = psychotrope
            ? new SPMedicament
            {
                Id = id, NomCommercial = "Rivotril 2mg", Description = "", CodeBarre = "RV-" + id.ToString("N")[..8], Actif = true,
                DCI = new DCI { Id = Random.Shared.Next(100000, 999999), Code = "CLO", Nom = "Clonazépam", EstPsychotrope = true, ListePsychotrope = ListePsychotrope.ListeI },
                FormeId = (await db.Set<Forme>().FirstOrDefaultAsync())?.Id ?? db.Add(new Forme { Id = 1, Nom = "Comprimé" }).Entity.Id,
            }
            : new ParapharmacieSet { Id = id, NomCommercial = "Crème", Description = "", CodeBarre = "CR-" + id.ToString("N")[..8], Actif = true };
        // A lot of 10 units at 800 that uses the product's barcode. The entry and the depot are
        // saved through its navigations.
        var lot = new LigneEntreeSet { Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = new DepotSet { Designation = "Officine", Actif = true },
            ProduitId = id, Lot = "L1", Expiration = DateTime.Today.AddYears(1), Qte = 10, PrixVente = 800m, CodeBarre = produit.CodeBarre, Observation = "" };
        db.AddRange(produit, lot);
        await db.SaveChangesAsync();
        // Returns the lot's generated Id, which the sales use as LigneEntreesId.
        return lot.Id;
    }

    /// <summary>
    /// A new post serial number on every call gives each sale its own session.
    /// </summary>
    private static SessionSet Session() => new() { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now };

    /// <summary>Saved through the repository VenteLibreViewModel saves with.</summary>
    private async Task<SortieVenteLibreSet> VenteComptoirAsync(params int[] lots)
    {
        // The totals are 800 per lot given, fully paid.
        var vente = new SortieVenteLibreSet { SessionSet = Session(), Date = DateTime.Now, TotalSortie = 800m * lots.Length, TotalNet = 800m * lots.Length, Versement = 800m * lots.Length };
        // One line of 1 unit at 800 for each lot id.
        foreach (var lot in lots)
            vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot, Lot = "L1", Qte = 1, PrixVente = 800m, TotalVente = 800m });
        return await new Repository<SortieVenteLibreSet>(b.Fabrique).AddAsync(vente);
    }

    [Fact]
    public async Task Une_vente_comptoir_d_un_psychotrope_est_numerotee_et_reclame_ses_pieces()
    {
        // The counter already includes other tests' sales, so only the difference is checked.
        var manquantsAvant = await _service.GetMissingDocumentsCountAsync();
        // The sale mixes a psychotrope lot with a shop lot, so detection has to keep only the
        // first.
        var vente = await VenteComptoirAsync(await LotAsync(true), await LotAsync(false));

        var detection = await _service.DetectAndUpdateAsync(vente);

        Assert.True(detection.HasPsychotrope);
        // Only the Rivotril line enters the register. Its product name and DCI name are copied
        // onto the line.
        var ligne = Assert.Single(detection.Lignes);
        Assert.Equal(("Rivotril 2mg", "Clonazépam"), (ligne.NomProduit, ligne.DCI));
        Assert.True(ligne.NumeroOrdre > 0);
        var registre = Assert.Single(await _service.GetVentesAsync(s => s.Id == vente.Id));
        // The register entry carries its line's number, the status "Psychotrope" and that single
        // line.
        Assert.Equal((ligne.NumeroOrdre, "Psychotrope", 1), (registre.NumeroOrdre, registre.Statut, registre.Lignes.Count));
        // The new register entry has no documents yet, so it adds one to the missing-documents
        // count.
        Assert.Equal(manquantsAvant + 1, await _service.GetMissingDocumentsCountAsync());

        // A second pass keeps the number; cancelling takes the sale out of the missing documents.
        Assert.Equal(ligne.NumeroOrdre, Assert.Single((await _service.DetectAndUpdateAsync(vente)).Lignes).NumeroOrdre);
        // UpdateVenteAsync saves the cancellation flag. The sale then leaves the missing-documents
        // count and is listed as "Annulé".
        vente.IsAnnuleOrdonnancier = true;
        await _service.UpdateVenteAsync(vente);
        Assert.Equal(manquantsAvant, await _service.GetMissingDocumentsCountAsync());
        Assert.Equal("Annulé", Assert.Single(await _service.GetVentesAsync(s => s.Id == vente.Id)).Statut);
    }

    [Fact]
    public async Task Le_lot_scanne_d_un_psychotrope_arrive_marque_a_la_caisse()
    {
        var lot = await LotAsync(true);
        using var db = b.Fabrique();
        // The lot's stock row is projected with StockRepository's selector, as a scan at the till
        // reads it, and comes out already flagged as psychotrope.
        Assert.True((await db.Set<StockSet>().Where(s => s.LigneEntreeSetId == lot).Select(StockRepository.StockSetToLigneStockDtoSelector).SingleAsync()).EstPsychotrope);
    }

    [Fact]
    public async Task Une_vente_sans_psychotrope_reste_hors_du_registre()
    {
        var vente = await VenteComptoirAsync(await LotAsync(false));
        // A sale made only of a shop product reports no psychotrope and creates no register entry.
        Assert.False((await _service.DetectAndUpdateAsync(vente)).HasPsychotrope);
        Assert.Empty(await _service.GetVentesAsync(s => s.Id == vente.Id));
    }

    [Fact]
    public async Task Le_numero_d_ordre_impose_ne_descend_pas_sous_le_dernier_attribue()
    {
        // premier is the number given to the only line of a first psychotrope sale.
        var premier = Assert.Single((await _service.DetectAndUpdateAsync(await VenteComptoirAsync(await LotAsync(true)))).Lignes).NumeroOrdre;

        // A requested number below the last one given is raised. With premier = 7, asking for 1
        // returns 8.
        Assert.Equal(premier + 1, await _service.TrySetNextNumeroAsync(1));
        // A number above the last one given is accepted as it is. With premier = 7, asking for 57
        // returns 57.
        Assert.Equal(premier + 50, await _service.TrySetNextNumeroAsync(premier + 50));
        var suivant = await _service.DetectAndUpdateAsync(await VenteComptoirAsync(await LotAsync(true), await LotAsync(true)));
        // The next sale's two lines then take the imposed number and the one after it, in line
        // order: 57, then 58.
        Assert.Equal(new[] { premier + 50, premier + 51 }, suivant.Lignes.Select(l => l.NumeroOrdre));
    }

    [Fact]
    public async Task Une_instance_enregistree_reste_en_attente_et_entre_au_registre()
    {
        var lot = await LotAsync(true);
        // A Chifa sale saved with IsInstance set and an empty invoice number. The client's NSS is
        // random so that repeated runs do not reuse it.
        var instance = new SortieVenteChifaSet { SessionSet = Session(), Date = DateTime.Now, IsInstance = true, NumeroFacture = "",
            ClientSet = new ClientSet { Nom = "Benali", Prenom = "Amine", NSS = "9" + Random.Shared.Next(100000), Rang = "00" } };
        instance.LigneSortieSets.Add(new LigneSortieChifaSet { LigneEntreesId = lot, Lot = "L1", Qte = 2, PrixVente = 800m, TotalVente = 1600m, CodeCNAS = "C1" });
        await new Repository<SortieVenteChifaSet>(b.Fabrique).AddAsync(instance);

        // The predicate of the instances screen lists the saved instance as waiting.
        using (var db = b.Fabrique())
            Assert.Contains(instance.Id, await db.Set<SortieVenteChifaSet>().Where(InstancesViewModel.InstancePredicate).Select(s => s.Id).ToListAsync());
        Assert.True((await _service.DetectAndUpdateAsync(instance)).HasPsychotrope);
        var registre = Assert.Single(await _service.GetVentesAsync(s => s.Id == instance.Id));
        // The register entry shows the patient's last name and the 2 units of the line.
        Assert.Equal(("Benali", 2m), (registre.NomPatient, Assert.Single(registre.Lignes).Quantite));
    }
}
