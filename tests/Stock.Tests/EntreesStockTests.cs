/*
 * Covers receipt lines entering stock and receipts being closed and reopened, as well as the
 * purchases journal totals. It also covers the static rules that decide, per entry type, whether
 * the pre-tax price can be typed, whether a bonus applies and whether the sale price is copied to
 * the pre-tax price. The database tests seed their own supplier and receipts; the last test needs
 * no database.
 */
using Microsoft.EntityFrameworkCore;
using BrinoVan.DomainModels.Models;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.JournalAchats;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>A receipt line enters stock and its receipt closes; the purchases journal
/// totals; which prices and bonus the other entries take.</summary>
public class EntreesStockTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Une_ligne_de_reception_entre_en_stock_avec_son_code_barre_puis_l_entree_se_cloture()
    {
        var (_, _, lot) = await Donnees.LotAsync(db);
        var facture = new EntreeFournisseurSet { Fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE", Actif = true }, Numero = "F-9", DateEntree = DateTime.Today, TypeEntree = TypeEntree.Facture };
        await using (var ctx = db.Contexte()) { ctx.Add(facture); await ctx.SaveChangesAsync(); }
        var repo = new LigneEntreeRepository(db.Fabrique);

        // The line is sent with an empty CodeBarre, so the barcode checked below is the one
        // validation generates, along with QteStock equal to the quantity of 12.
        var ligne = await repo.ValiderNouveauAsync(new LigneEntreeSet { EntreeId = facture.Id, ProduitId = lot.ProduitId, Lot = "R1", Qte = 12m, PrixVente = 300m, Observation = "", Reclamation = "", CodeBarre = "" });

        await using (var ctx = db.Contexte())
        {
            var lue = await ctx.Set<LigneEntreeSet>().AsNoTracking().SingleAsync(l => l.Id == ligne.Id);
            var codeCourt = await ctx.Set<ProduitSet>().Where(p => p.Id == lot.ProduitId).Select(p => p.CodeCourt).SingleAsync();
            Assert.Equal(12m, lue.QteStock);
            // The generated barcode starts with the product's CodeCourt padded to five digits,
            // followed by L.
            Assert.StartsWith($"{codeCourt:D5}L", lue.CodeBarre);
        }
        Assert.Null(await ClotureEntrees.EntreeClotureeDuLotAsync(db.Fabrique, ligne.Id));
        Assert.Equal(1, await ClotureEntrees.CloturerAsync(db.Fabrique, [facture.Id]));
        // Closing a receipt that is already closed changes nothing, so the count drops from 1 to
        // 0.
        Assert.Equal(0, await ClotureEntrees.CloturerAsync(db.Fabrique, [facture.Id]));
        // Once its receipt is closed the lot's closed receipt is found, where before closing it
        // was null.
        Assert.NotNull(await ClotureEntrees.EntreeClotureeDuLotAsync(db.Fabrique, ligne.Id));
        Assert.Equal(1, await ClotureEntrees.ReouvrirAsync(db.Fabrique, [facture.Id]));
    }

    /// <summary>
    /// A fixed date gives the journal predicate a single day to select.
    /// </summary>
    private static readonly DateTime Jour = new(2020, 1, 6);

    [Fact]
    public async Task Le_journal_des_achats_totalise_entrees_avoirs_et_remises_a_part()
    {
        var fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE J", Actif = true };
        await using var ctx = db.Contexte();
        ctx.AddRange(fournisseur,
            new EntreeFournisseurSet { Fournisseur = fournisseur, Numero = "J-1", DateEntree = Jour, TotalNet = 1000m },
            new EntreeFournisseurSet { Fournisseur = fournisseur, Numero = "J-2", DateEntree = Jour, TotalNet = 500m },
            new EntreeFournisseurSet { Fournisseur = fournisseur, Numero = "J-R", DateEntree = Jour, TotalNet = -80m, IsRemiseFinanciere = true },
            new EntreeAvoirSet { Fournisseur = fournisseur, Numero = "J-A", DateEntree = Jour, TotalNet = -50m });
        await ctx.SaveChangesAsync();
        // The repository's constructor dependencies are passed as null; CalculerTotauxAsync works
        // only on the context handed to it.
        var repo = new JournalAchatsRepository(null!, null!);

        // Invoices J-1 and J-2 sum to 1000 + 500 = 1500. The financial discount J-R (-80) and the
        // credit note J-A (-50) are totalled in their own groups and are not subtracted from that
        // sum.
        var (entree, avoir, remise) = await repo.CalculerTotauxAsync(e => e.DateEntree == Jour, ctx);

        Assert.Equal((2, 1500m), (entree!.Count, entree.Net));
        Assert.Equal((1, -50m), (avoir!.Count, avoir.Net));
        Assert.Equal((1, -80m), (remise!.Count, remise.Net));
    }

    [Fact]
    public void Le_prix_d_achat_et_le_bonus_suivent_le_type_d_entree()
    {
        var regularisation = new EntreeRegularisationSet();
        var achatClient = new EntreesAchatClientSet();

        Assert.True(LigneEntreesViewModel.PrixHtSaisissableSur(regularisation));
        Assert.False(LigneEntreesViewModel.BonusApplicableSur(regularisation));
        // For a regularisation the sale price is copied to the pre-tax price only when the second
        // argument is 0. A customer-purchase entry copies it even at 5, and a supplier entry does
        // not copy it even at 0.
        Assert.False(LigneEntreesViewModel.PropagerPrixVenteVersPrixHt(regularisation, 5m));
        Assert.True(LigneEntreesViewModel.PropagerPrixVenteVersPrixHt(regularisation, 0m));
        Assert.True(LigneEntreesViewModel.PropagerPrixVenteVersPrixHt(achatClient, 5m));
        Assert.False(LigneEntreesViewModel.PropagerPrixVenteVersPrixHt(new EntreeFournisseurSet(), 0m));
    }
}
