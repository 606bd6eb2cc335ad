using DalvoNo.Models;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Modules.Stock.Fiche;
using Microsoft.Extensions.Logging.Abstractions;

namespace Fournisseurs.Tests;

/// <summary>Claims on receipts: a line's claim recorded from the receipts journal's fiche, listed with its invoice, then settled.</summary>
public class ReclamationsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Les_reclamations_en_attente_se_listent_et_se_reglent()
    {
        var f = await Donnees.FournisseurAsync(db, "GROSSISTE R");
        var (facture, lot) = await Donnees.AchatAsync(db, f.Id, 1800m);
        await Donnees.AchatAsync(db, f.Id, 500m);
        var repo = new EntreeFournisseurRepository(db.Fabrique);

        // The journal's fiche lists the receipt's lines; the claim is typed on the picked line and
        // "Enregistrer la réclamation" runs SaveLigneReclamationCommand with that line.
        var journal = new EntreeFournisseurJournalViewModel(repo, null!, NullLogger<EntreeFournisseurJournalViewModel>.Instance, null!, null!, null!);
        var ligneFiche = Assert.Single((await new FicheEntreeRepository(db.Contexte).ChargerAsync(facture.Id))!.Lignes).Ligne;
        ligneFiche.Reclamation = "2 boîtes manquantes";
        ligneFiche.QteReclamation = 2m;
        journal.SaveLigneReclamationCommand.Execute(ligneFiche);
        // The command's step is not awaited by the command (async void).
        var reclamations = await repo.GetReclamationsAsync();
        for (var i = 0; i < 50 && reclamations.Count == 0; i++)
        {
            await Task.Delay(100);
            reclamations = await repo.GetReclamationsAsync();
        }

        var reclamee = Assert.Single(reclamations);
        Assert.Equal((facture.Id, "GROSSISTE R"), (reclamee.Id, reclamee.Fournisseur.Nom));
        var ligne = Assert.Single(reclamee.LigneEntrees);
        Assert.Equal((lot.Id, "2 boîtes manquantes", 2m, "DOLIPRANE 1G"), (ligne.Id, ligne.Reclamation, ligne.QteReclamation, ligne.Produit?.NomCommercial));

        await repo.SetLigneReclamationRegleeAsync(lot.Id, true);
        Assert.True(Assert.Single(Assert.Single(await repo.GetReclamationsAsync()).LigneEntrees).IsReclamationRegle);
        await repo.SetEntreeReclamationRegleeAsync(facture.Id, true);
        Assert.Empty(await repo.GetReclamationsAsync());
    }
}
