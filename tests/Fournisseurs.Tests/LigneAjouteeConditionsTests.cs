using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Services;

namespace Fournisseurs.Tests;

public class LigneAjouteeConditionsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    /// <summary>Un produit ajouté à la main (« Ajouter ») chez un grossiste qui n'a pas de conditions
    /// pour lui garde son dernier prix d'achat une fois les conditions appliquées : la ligne et son montant.</summary>
    [Fact]
    public async Task Une_ligne_ajoutee_sans_conditions_garde_le_dernier_prix_d_achat()
    {
        var livreur = await Donnees.FournisseurAsync(db, "CEPRO");
        var (_, lot) = await Donnees.AchatAsync(db, livreur.Id, 1800m); // last bought at 180
        // The centre's background aggregation fills ProduitStats (DernierPrixAchat) from the receipt.
        await new CentraleAggregator(() => db.Contexte(), new CentraleOptions(), new DefaultVelocityCalculator(), new StatsProgressReporter())
            .DrainOnceAsync(default);
        var grossiste = await Donnees.FournisseurAsync(db, "HYDRAPHARM"); // never delivered this product: no conditions
        var repo = new CommandeRepository(db.Fabrique);

        // As AjouterProduitAppelAsync, then AppliquerConditionsFournisseurAsync for the new line (the wholesaler has no
        // promotion either: its promotions, read by GetPromotionsAsync from a table no migration creates, are left out).
        var ligne = await repo.BuildLigneAsync(lot.ProduitId, grossiste.Id, grossiste.Nom);
        var conditions = await repo.GetConditionsChezAsync(grossiste.Id, default);
        CentraleCommandesViewModel.AppliquerConditions(ligne, conditions.GetValueOrDefault(lot.ProduitId));
        ligne.QteCommandee = 3m;

        Assert.Equal((180m, true, 540m), (ligne.PrixAchat, ligne.PrixEstime, ligne.MontantLigne));
    }
}
