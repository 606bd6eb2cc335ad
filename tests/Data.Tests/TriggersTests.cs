/*
 * Checks the figures that database triggers keep, by inserting raw rows with Lignes.Inserer and
 * reading the results back through AppDbContext in fresh contexts. Each test builds its own rows
 * under new keys, so the tests do not depend on one another's data. Each then changes or deletes a
 * row, through ExecuteDelete or SaveChanges, to see the figures follow. Stock per product and per
 * lot, a supplier's totals and balance, and a cash session's expected amounts with a client's
 * balance are covered in turn.
 */
using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;

namespace Data.Tests;

/// <summary>
/// The database figures that the SQL triggers keep, read back through the model.
/// </summary>
[Collection("base")]
public class TriggersTests
{
    /// <summary>
    /// The collection fixture is taken only so that it is built before these tests run; the
    /// instance itself is not kept.
    /// </summary>
    public TriggersTests(BaseDeTest _) { }

    [Fact]
    public void Une_ligne_d_entree_puis_une_ligne_de_vente_font_bouger_le_stock_du_produit()
    {
        var produit = Guid.NewGuid();
        Lignes.Inserer("Produits", ("Id", produit), ("NomCommercial", "DOLIPRANE 1G"));
        var depot = (int)Lignes.Inserer("Depots", ("Designation", "Principal"), ("Actif", true), ("IsPrincipale", true));
        var entree = (int)Lignes.Inserer("EntreeSet", ("EntreeType", "EntreeFournisseurSet"));
        var lot = (int)Lignes.Inserer("LigneEntrees", ("ProduitId", produit), ("EntreeId", entree), ("DepotSetId", depot),
            ("Qte", 10m), ("CodeBarre", "00001L001"), ("Lot", "L1"));
        // The sale line draws on the lot through its id in LigneEntreesId.
        var vente = (int)Lignes.Inserer("Sorties", ("Discriminator", "SortieVenteLibreSet"));
        var ligne = (int)Lignes.Inserer("LigneSorties", ("LigneEntreesId", lot), ("SortieId", vente), ("Qte", 3m),
            ("Discriminator", "LigneSortieLibreSet"));

        using (var db = new AppDbContext())
        {
            // A lot of 10 entered and 3 sold: the product's QteStock and the lot's Stock row in
            // its depot must both read 10 − 3 = 7, with one stock transaction for the entry and
            // one for the sale.
            Assert.Equal(7m, db.Produits.AsNoTracking().Single(p => p.Id == produit).QteStock);
            Assert.Equal(7m, db.Stock.AsNoTracking().Single(s => s.LigneEntreeSetId == lot && s.DepotSetId == depot).Qte);
            Assert.Equal(2, db.StockTransactions.Count(t => t.LigneEntreeId == lot));
        }

        // Deleting the sale line gives the stock back.
        using (var db = new AppDbContext())
        {
            // ExecuteDelete sends a direct SQL DELETE without loading the line, so the stock
            // returning to 10 can only come from the database side.
            db.LigneSorties.Where(l => l.Id == ligne).ExecuteDelete();
            Assert.Equal(10m, db.Produits.AsNoTracking().Single(p => p.Id == produit).QteStock);
        }
    }

    [Fact]
    public void Une_entree_fournisseur_et_un_paiement_font_bouger_le_solde_du_fournisseur()
    {
        var fournisseur = Guid.NewGuid();
        Lignes.Inserer("Fournisseurs", ("Id", fournisseur), ("Nom", "GROSSISTE"), ("SoldeInitial", 100m));
        Lignes.Inserer("EntreeSet", ("EntreeType", "EntreeFournisseurSet"), ("FournisseurId", fournisseur), ("TotalNetFacture", 500m));
        using (var db = new AppDbContext())
        {
            var f = db.Fournisseurs.AsNoTracking().Single(x => x.Id == fournisseur);
            // Balance = initial 100 + purchases 500 − payments 0 = 600.
            Assert.Equal((500m, 0m, 600m), (f.TotalAchats, f.TotalPayements, f.Solde));
        }

        var paiement = (int)Lignes.Inserer("PaiementFournisseurSets", ("FournisseurId", fournisseur), ("Montant", 200m));
        using (var db = new AppDbContext())
        {
            var f = db.Fournisseurs.AsNoTracking().Single(x => x.Id == fournisseur);
            // After the 200 payment: 600 − 200 = 400.
            Assert.Equal((200m, 400m), (f.TotalPayements, f.Solde));

            // Editing the supplier record through EF never writes the figures back.
            var suivi = db.Fournisseurs.Single(x => x.Id == fournisseur);
            suivi.Solde = 0m;
            // The name change makes SaveChanges send a real UPDATE of the row, so the unchanged
            // 400 afterwards shows that Solde was not written.
            suivi.Nom = "GROSSISTE CENTRE";
            db.SaveChanges();
            Assert.Equal(400m, db.Fournisseurs.AsNoTracking().Single(x => x.Id == fournisseur).Solde);

            db.PaiementFournisseurSets.Where(p => p.Id == paiement).ExecuteDelete();
            // Removing the payment brings the balance back to 100 + 500 = 600.
            Assert.Equal(600m, db.Fournisseurs.AsNoTracking().Single(x => x.Id == fournisseur).Solde);
        }
    }

    [Fact]
    public void Une_operation_de_caisse_fait_bouger_la_session_et_le_solde_du_client()
    {
        var employe = (int)Lignes.Inserer("Clients", ("Nom", "CAISSIER"), ("Discriminator", "EmployeSet"));
        var client = (int)Lignes.Inserer("Clients", ("Nom", "PATIENT"), ("Discriminator", "ClientSet"));
        var poste = (int)Lignes.Inserer("PCs");
        var session = (int)Lignes.Inserer("SessionSet", ("PosteSetId", poste), ("EmployeSetIdOuverture", employe), ("MontantCloture", 50m));

        Lignes.Inserer("OperationCaisseSet", ("SessionSetId", session), ("TypeOperationCaisse", 0), ("Montant", 100m), ("MontantTPE", 30m));
        Lignes.Inserer("OperationCaisseSet", ("SessionSetId", session), ("TypeOperationCaisse", 1), ("Montant", 20m));
        // Credit given to a client: on the client's account, not out of the drawer.
        Lignes.Inserer("OperationCaisseSet", ("SessionSetId", session), ("TypeOperationCaisse", 1), ("Montant", 45m), ("ClientSetId", client));

        using var db = new AppDbContext();
        var s = db.Set<SessionSet>().AsNoTracking().Single(x => x.Id == session);
        // The expected figures fit 100 − 30 of MontantTPE − 20 = 50, with the 45 on the client's
        // account left out, and a difference of MontantCloture 50 − 50 = 0.
        Assert.Equal((50m, 30m, 0m), (s.MontantTheorique, s.MontantTheoriqueTPE, s.MontantDifference));
        // The 45 of credit lands on the client's balance instead.
        Assert.Equal(45m, db.Clients.AsNoTracking().Single(c => c.Id == client).Solde);
    }
}
