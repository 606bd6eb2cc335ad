using DalvoNo.Models;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using Microsoft.EntityFrameworkCore;

namespace Fournisseurs.Tests;

/// <summary>Claims on receipts: the claimed invoices with their claimed lines, then settled.</summary>
public class ReclamationsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Les_reclamations_en_attente_se_listent_et_se_reglent()
    {
        var f = await Donnees.FournisseurAsync(db, "GROSSISTE R");
        var (facture, lot) = await Donnees.AchatAsync(db, f.Id, 1800m);
        await Donnees.AchatAsync(db, f.Id, 500m);
        await using (var ctx = db.Contexte())
        {
            var employe = new EmployeSet { Nom = "MANSOURI", Prenom = "Lina", Rang = "" };
            ctx.Add(employe);
            await ctx.SaveChangesAsync();
            await ctx.Set<EntreeFournisseurSet>().Where(e => e.Id == facture.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.Reclamation, "Colis abîmé").SetProperty(e => e.EmployeSetId, employe.Id));
        }
        var repo = new EntreeFournisseurRepository(db.Fabrique);
        await repo.UpdateLigneReclamationAsync(lot.Id, "2 boîtes manquantes", 2m, false);

        var reclamee = Assert.Single(await repo.GetReclamationsAsync());
        Assert.Equal((facture.Id, "Colis abîmé", "GROSSISTE R", "MANSOURI"), (reclamee.Id, reclamee.Reclamation, reclamee.Fournisseur.Nom, reclamee.EmployeSet?.Nom));
        var ligne = Assert.Single(reclamee.LigneEntrees);
        Assert.Equal(("2 boîtes manquantes", 2m, "DOLIPRANE 1G"), (ligne.Reclamation, ligne.QteReclamation, ligne.Produit?.NomCommercial));

        await repo.SetLigneReclamationRegleeAsync(lot.Id, true);
        Assert.True(Assert.Single(Assert.Single(await repo.GetReclamationsAsync()).LigneEntrees).IsReclamationRegle);
        await repo.SetEntreeReclamationRegleeAsync(facture.Id, true);
        Assert.Empty(await repo.GetReclamationsAsync());
    }
}
