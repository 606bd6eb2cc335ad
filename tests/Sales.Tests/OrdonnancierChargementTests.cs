using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;

namespace Sales.Tests;

/// <summary>
/// The ordonnancier screen loads the register's sales when it opens (the page its
/// refresh asks for is read here with the view model's own projector and filter, as the grid's load
/// reads it), and its exports and "N° d'ordre" re-check whether they may run.
/// </summary>
[Collection(CollectionVentes.Nom)]
public class OrdonnancierChargementTests(BaseDeVentes b)
{
    /// <summary>A counter sale of one box of a new lot, saved through the repository VenteLibreViewModel saves with.</summary>
    private async Task<SortieVenteLibreSet> VenteAsync(ProduitSet produit)
    {
        var lot = new LigneEntreeSet { Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = new DepotSet { Designation = "Officine", Actif = true },
            Produit = produit, Lot = "O1", Expiration = DateTime.Today.AddYears(1), Qte = 5, PrixVente = 600m, CodeBarre = produit.CodeBarre, Observation = "" };
        await new Repository<LigneEntreeSet>(b.Fabrique).AddAsync(lot);
        var session = new SessionSet { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "C1", DescriptionCaisse = "", IsCaisse = true }, DateOuverture = DateTime.Now };
        var vente = new SortieVenteLibreSet { SessionSet = session, Date = DateTime.Now, TotalSortie = 600m, TotalNet = 600m, Versement = 600m };
        vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot.Id, Lot = "O1", Qte = 1, PrixVente = 600m, TotalVente = 600m, Origine = "" });
        return await new Repository<SortieVenteLibreSet>(b.Fabrique).AddAsync(vente);
    }

    [Fact]
    public async Task L_ordonnancier_ouvert_liste_ses_ventes_de_psychotropes_et_active_ses_exports()
    {
        var service = new OrdonnancierService(new OrdonnancierPhotoRepository(), b.Fabrique);
        var code = Guid.NewGuid().ToString("N")[..6];
        // The form is a synced reference, which comes with its normalised name.
        var forme = await new Repository<Forme>(b.Fabrique).AddAsync(new Forme { Id = Random.Shared.Next(100000, 999999), Nom = "Comprimé " + code, NomNormalise = "COMPRIME " + code });
        var psychotrope = await VenteAsync(new SPMedicament
        {
            Id = Guid.NewGuid(), NomCommercial = "Lexomil " + code, Description = "", CodeBarre = "LX-" + code, Actif = true,
            // A catalogue medicine as the sync brings it.
            Dosage = "6 mg", Conditionnement = "B/30", CodeCNAS = "CN" + code, NumeroEnregistrement = "NE" + code, SourceSheet = "Nomenclature",
            Pays = "France", Generic = "Princeps", ChangeHistory = "",
            DCI = new DCI { Id = Random.Shared.Next(100000, 999999), Code = "BRO" + code, Nom = "Bromazépam", EstPsychotrope = true, ListePsychotrope = ListePsychotrope.ListeI },
            FormeId = forme.Id,
        });
        var ordinaire = await VenteAsync(new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Savon " + code, Description = "", CodeBarre = "SV-" + code, Actif = true });
        // What the counter sale runs after each save.
        await service.DetectAndUpdateAsync(psychotrope);
        await service.DetectAndUpdateAsync(ordinaire);

        var repository = new Repository<SortieVenteSetBase>(b.Fabrique);
        var vm = new OrdonnancierViewModel(service, new OrdonnancierPhotoRepository(), null!, new Repository<ClientSet>(b.Fabrique), repository);

        Assert.NotNull(vm.Predicate);
        var page = await repository.GetOffsetPaginatedIPKablesAsync(vm.Projector, vm.Predicate, vm.RefreshOrder, vm.PageSize, 0, null, false, vm.Includs);
        var ligne = Assert.Single(page.OfType<OrdonnancierVenteEntity>(), l => l.Id == psychotrope.Id);
        Assert.Equal("Psychotrope L1", ligne.Statut);
        Assert.DoesNotContain(page, l => l.Id == ordinaire.Id);

        // The page reaches the grid's rows, and a number is typed: each command is asked again.
        var (exports, numero) = (0, 0);
        vm.ExportPdfCommand.CanExecuteChanged += (_, _) => exports++;
        vm.ConfigurerNumeroOrdreCommand.CanExecuteChanged += (_, _) => numero++;
        Assert.False(vm.ExportPdfCommand.CanExecute());
        foreach (var l in page)
            vm.ProjectedEntities.Add(l);
        vm.ProchainNumeroOrdre = 12;
        Assert.True(exports > 0 && numero > 0);
        Assert.True(vm.ExportPdfCommand.CanExecute());
        Assert.True(vm.ConfigurerNumeroOrdreCommand.CanExecute());
    }
}
