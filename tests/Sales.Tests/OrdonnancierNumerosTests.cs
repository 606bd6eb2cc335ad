/*
 * Checks that a counter sale with two psychotrope lines shows, in the ordonnancier grid, the
 * smallest of the register numbers its lines received. The sale is saved and then goes through
 * DetectAndUpdateAsync, which numbers its lines. The grid page is read through
 * GetOffsetPaginatedIPKablesAsync using the view model's own Projector, Predicate, RefreshOrder,
 * PageSize and Includs, so the test sees what the grid loads. The sale's row is then picked out by
 * its Id and compared with the numbers from the detection.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;

namespace Sales.Tests;

/// <summary>
/// The ordonnancier's "N°" column shows each sale's register number (the smallest of its lines),
/// read with the view model's own projector and filter as the grid's load reads them.
/// </summary>
[Collection(CollectionVentes.Nom)]
public class OrdonnancierNumerosTests(BaseDeVentes b)
{
    [Fact]
    public async Task Une_vente_de_psychotropes_montre_son_numero_d_ordre_dans_l_ordonnancier()
    {
        var service = new OrdonnancierService(new OrdonnancierPhotoRepository(), b.Fabrique);
        // Six hex characters of a new Guid keep the names, codes and barcodes of this run apart
        // from those left by earlier runs.
        var code = Guid.NewGuid().ToString("N")[..6];
        // The form is saved first with an explicit random Id because the medicine refers to it
        // only through FormeId.
        var forme = await new Repository<Forme>(b.Fabrique).AddAsync(new Forme { Id = Random.Shared.Next(100000, 999999), Nom = "Comprimé " + code, NomNormalise = "COMPRIME " + code });
        var produit = new SPMedicament
        {
            Id = Guid.NewGuid(), NomCommercial = "Tranxène " + code, Description = "", CodeBarre = "TX-" + code, Actif = true,
            Dosage = "10 mg", Conditionnement = "B/30", CodeCNAS = "CN" + code, NumeroEnregistrement = "NE" + code, SourceSheet = "Nomenclature",
            Pays = "France", Generic = "Princeps", ChangeHistory = "",
            DCI = new DCI { Id = Random.Shared.Next(100000, 999999), Code = "CLZ" + code, Nom = "Clorazépate", EstPsychotrope = true, ListePsychotrope = ListePsychotrope.ListeI },
            FormeId = forme.Id,
        };
        // Two lots of the medicine, each sold in one line of the same counter sale.
        var lots = new[] { "T1", "T2" }.Select(l => new LigneEntreeSet { Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = new DepotSet { Designation = "Officine", Actif = true },
            Produit = produit, Lot = l, Expiration = DateTime.Today.AddYears(1), Qte = 5, PrixVente = 400m, CodeBarre = produit.CodeBarre + l, Observation = "" }).ToList();
        // Saving the lots also saves everything they point to through navigation properties: the
        // medicine, its DCI, the entries and the depots.
        using (var db = b.Fabrique())
        {
            db.AddRange(lots);
            await db.SaveChangesAsync();
        }
        // Each post gets a new serial number, so every run opens its own till session.
        var session = new SessionSet { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "C1", DescriptionCaisse = "", IsCaisse = true }, DateOuverture = DateTime.Now };
        var vente = new SortieVenteLibreSet { SessionSet = session, Date = DateTime.Now, TotalSortie = 800m, TotalNet = 800m, Versement = 800m };
        // The sale has one line of 1 unit at 400 per lot, matching its total of 800.
        // LigneEntreesId reads the Ids that the save above gave to the lots.
        foreach (var lot in lots)
            vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot.Id, Lot = lot.Lot, Qte = 1, PrixVente = 400m, TotalVente = 400m, Origine = "" });
        vente = await new Repository<SortieVenteLibreSet>(b.Fabrique).AddAsync(vente);
        // What the counter sale runs after each save.
        var detection = await service.DetectAndUpdateAsync(vente);

        var repository = new Repository<SortieVenteSetBase>(b.Fabrique);
        // The view model is built here only for its query settings.
        var vm = new OrdonnancierViewModel(service, new OrdonnancierPhotoRepository(), null!, new Repository<ClientSet>(b.Fabrique), repository);
        var page = await repository.GetOffsetPaginatedIPKablesAsync(vm.Projector, vm.Predicate, vm.RefreshOrder, vm.PageSize, 0, null, false, vm.Includs);

        // The sale's row is looked up by Id among the rows of the first page.
        var ligne = Assert.Single(page.OfType<OrdonnancierVenteEntity>(), l => l.Id == vente.Id);
        // Each of the two lots gives its own register line.
        Assert.Equal(2, detection.Lignes.Count);
        Assert.True(ligne.NumeroOrdre > 0);
        // If the lines were numbered 17 and 18, the grid shows 17.
        Assert.Equal(detection.Lignes.Min(l => l.NumeroOrdre), ligne.NumeroOrdre);
    }
}
