/*
 * Merging a supplier whose purchase of 1190 carries a credit note of 160 into a principal with no
 * history must leave the principal's purchases and balance at 1190 − 160 = 1030.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Fournisseurs.Prestataires.Fournisseurs;
using DalvoNo.Modules.Stock.Avoirs;

namespace Fournisseurs.Tests;

/// <summary>La fusion garde les avoirs de la copie en déduction des achats du principal.</summary>
public class FusionAvoirsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Fusion_deduit_les_avoirs_de_la_copie_des_achats_du_principal()
    {
        var principal = await Donnees.FournisseurAsync(db, "BIOPHARM");
        var copie = await Donnees.FournisseurAsync(db, "BIOPHARM SPA");
        await Donnees.AchatAsync(db, copie.Id, 1190m);
        // The credit note is saved against the copy through AvoirRepository before the merge.
        await new AvoirRepository(db.Fabrique).AddAsync(new EntreeAvoirSet { FournisseurId = copie.Id, Numero = "AV-54", DateEntree = DateTime.Today, TotalNet = 160m });

        await new FournisseursRepository(db.Fabrique).MergeFournisseursAsync(principal.Id, [copie.Id]);

        await using var verif = db.Contexte();
        var p = await verif.Set<FournisseurSet>().SingleAsync(f => f.Id == principal.Id);
        // With no initial balance and no payments, the balance equals the net purchases.
        Assert.Equal((1030m, 1030m), (p.TotalAchats, p.Solde));
    }
}
