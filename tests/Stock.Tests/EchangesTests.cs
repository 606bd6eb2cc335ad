/*
 * Tests how a received exchange is taken into stock. EntrantAsync seeds a lot and a partner
 * pharmacy that is linked to the sender, or unlinked when partenaireLie is false. It then builds
 * an EchangeEntrantSet in memory whose lines are serialized with the repository's own JSON
 * options. The tests integrate it, integrate it a second time, or mark it refused.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Echanges.EnLigne;

namespace Stock.Tests;

/// <summary>An exchange received from a partner pharmacy through the portal becomes a received-exchange entry with its lots.</summary>
public class EchangesTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    private async Task<(EchangeEnLigneRepository repo, EchangeEntrantSet entrant, ProduitSet produit)> EntrantAsync(bool partenaireLie = true)
    {
        var (_, _, lot) = await Donnees.LotAsync(db);
        var expediteur = Guid.NewGuid();
        await using var ctx = db.Contexte();
        var produit = await ctx.Set<ProduitSet>().SingleAsync(p => p.Id == lot.ProduitId);
        // The partner's PortalPharmacieId is what links it to the sender id. When it is null,
        // integration is expected to fail with PartenaireNonLie.
        ctx.Add(new PharmaciePartenaireSet { Nom = "Pharmacie du Centre", Actif = true, PortalPharmacieId = partenaireLie ? expediteur : null });
        await ctx.SaveChangesAsync();
        // The line's barcode and name come from the seeded product. Integration is expected to
        // turn it into a lot LX9 of 4 units of that product.
        var lignes = new[] { new EchangeLigneTransfert(Guid.NewGuid(), produit.CodeBarre, produit.NomCommercial, "LX9", DateTime.Today.AddYears(2),
            4m, 100m, 119m, 150m, 0.19m, 0m, 180m, "", 0m, 400m) };
        // LignesJson is written with EchangeEnLigneRepository.JsonFil, the same options the
        // repository reads with.
        var entrant = new EchangeEntrantSet { Id = Guid.NewGuid(), ExpediteurPharmacieId = expediteur, ExpediteurNom = "Pharmacie du Centre", Reference = "ECH-7",
            DateDocument = DateTime.Today, LignesJson = JsonSerializer.Serialize(lignes, EchangeEnLigneRepository.JsonFil), NbLignes = 1, TotalNet = 400m };
        return (new EchangeEnLigneRepository(db.Fabrique), entrant, produit);
    }

    [Fact]
    public async Task Un_echange_recu_entre_ses_lots_une_seule_fois()
    {
        var (repo, entrant, produit) = await EntrantAsync();

        var id = await repo.IntegrerTransfertAsync(entrant, null);
        // A second integration of the same entrant is expected to return the same entry id rather
        // than add another entry.
        var rejoue = await repo.IntegrerTransfertAsync(entrant, null);

        Assert.Equal(id, rejoue);
        await using var ctx = db.Contexte();
        var entree = await ctx.Set<EntreesEchangeRecuSet>().Include(e => e.LigneEntrees).SingleAsync(e => e.Id == id);
        var ligne = Assert.Single(entree.LigneEntrees);
        Assert.Equal((produit.Id, "LX9", 4m), (ligne.ProduitId, ligne.Lot, ligne.Qte));
        // The entry keeps the entrant's id as TransfertPortailId.
        Assert.Equal(entrant.Id, entree.TransfertPortailId);
    }

    [Fact]
    public async Task Un_expediteur_non_lie_est_refuse()
    {
        var (repo, entrant, _) = await EntrantAsync(partenaireLie: false);

        var ex = await Assert.ThrowsAsync<EchangeEnLigneException>(() => repo.IntegrerTransfertAsync(entrant, null));
        Assert.Equal(EchangeEnLigneException.PartenaireNonLie, ex.Code);
    }

    [Fact]
    public async Task Un_echange_refuse_au_comptoir_n_est_plus_a_decider()
    {
        var (repo, entrant, _) = await EntrantAsync();
        await using (var ctx = db.Contexte())
        {
            // MarquerEntrantAsync works on a stored entrant, so this test saves it first. The
            // other tests pass it unsaved.
            ctx.Add(entrant);
            await ctx.SaveChangesAsync();
        }

        await repo.MarquerEntrantAsync(entrant.Id, StatutEchangeEntrant.Refuse, motifRefus: "Lot trop court");

        await using var verif = db.Contexte();
        // A fresh, untracked context reads the stored status and reason back from the database.
        var relu = await verif.Set<EchangeEntrantSet>().AsNoTracking().SingleAsync(e => e.Id == entrant.Id);
        Assert.Equal((StatutEchangeEntrant.Refuse, "Lot trop court"), (relu.StatutLocal, relu.MotifRefus));
    }
}
