using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using DalvoNo.Modules.Statistiques.RepartitionAchats;
using DalvoNo.Modules.Statistiques.Services;
using DalvoNo.Modules.Stock.Avoirs;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stats.Tests;

/// <summary>
/// A receipt of 1 190 DA from BIOPHARM and a credit note of 160 DA returning one of
/// its lots, saved by the repositories their screens use, then projected by the analytics worker's
/// start (AchatsAggregator.BootstrapIfEmptyAsync): the purchases by supplier show 1 030 DA.
/// </summary>
public class AchatsNetsDesAvoirsTests : IAsyncLifetime
{
    private readonly StatsDb _db = new();

    public Task InitializeAsync() => _db.InitializeAsync();

    public Task DisposeAsync() => _db.DisposeAsync();

    [Fact]
    public async Task Un_avoir_est_deduit_des_achats_du_fournisseur()
    {
        var fournisseur = await new FournisseursRepository(_db.Factory).AddAsync(
            new FournisseurSet { Id = Guid.NewGuid(), Nom = "BIOPHARM", Actif = true });
        var depot = await new Repository<DepotSet>(_db.Factory).AddAsync(new DepotSet { Designation = "Officine", Actif = true, IsPrincipale = true });
        var produitA = await new Repository<ProduitSet, Guid>(_db.Factory).AddAsync(new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Crème", CodeBarre = "111" });
        var produitB = await new Repository<ProduitSet, Guid>(_db.Factory).AddAsync(new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Lait", CodeBarre = "222" });

        // The receipt's lots are typed field by field; LigneEntreeUpdater fills their totals.
        var entree = await new EntreeFournisseurRepository(_db.Factory).AddAsync(new EntreeFournisseurSet
        {
            FournisseurId = fournisseur.Id, Numero = "FA-1", DateEntree = new DateTime(2026, 3, 2), TypeEntree = TypeEntree.Facture, TotalNetFacture = 1190m
        });
        var lots = new LigneEntreeRepository(_db.Factory);
        await lots.AddAsync(new LigneEntreeSet { EntreeId = entree.Id, ProduitId = produitA.Id, DepotSetId = depot.Id, CodeBarre = "111", Lot = "A1", Qte = 10m, PrixHt = 103m, Tva = 0m });
        var rendu = await lots.AddAsync(new LigneEntreeSet { EntreeId = entree.Id, ProduitId = produitB.Id, DepotSetId = depot.Id, CodeBarre = "222", Lot = "B1", Qte = 2m, PrixHt = 80m, Tva = 0m });

        // The credit note returns lot B whole: its line takes the lot's totals (LigneAvoirViewModel).
        var avoir = await new AvoirRepository(_db.Factory).AddAsync(new EntreeAvoirSet
        {
            FournisseurId = fournisseur.Id, Numero = "AV-1", DateEntree = new DateTime(2026, 3, 9), TotalNet = rendu.TotalNet
        });
        await new Repository<LigneAvoirSet>(_db.Factory).AddAsync(new LigneAvoirSet
        {
            EntreeAvoirSetId = avoir.Id, LigneEntreeSetId = rendu.Id, Qte = 2m,
            TotalHt = rendu.TotalHt, TotalTtc = rendu.TotalTtc, TotalTva = rendu.TotalTva, TotalNet = rendu.TotalNet
        });

        await new AchatsAggregator(_db.Factory, new StatistiquesOptions(), new AnalyticsProgressReporter()).BootstrapIfEmptyAsync(default);

        var ligne = Assert.Single(await new RepartitionAchatsRepository(_db.Factory).GetParFournisseurAsync(20260301, 20260331));
        Assert.Equal(("BIOPHARM", 1030m, 10m), (ligne.Fournisseur, ligne.Net, ligne.Qte));
    }
}
