/*
 * Each test saves sessions, lots, sales and supplier entries through the same repositories the
 * program uses, then reads back the values the database itself computed. Those values include
 * session totals, client balances, lot stock, history events and refusals raised as
 * DbUpdateException. Helpers create fresh rows with unique keys because all test classes in the
 * "base" collection share one database. Refusals are recognised by the program's RefusServeur and
 * SessionCloseeGuard, which also give the message the user would see.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Models.Statistiques;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Produits;
using DalvoNo.Modules.Produits.Blocages;
using DalvoNo.Modules.Sorties;
using DalvoNo.Modules.Sorties.Historique;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using DalvoNo.Modules.Stock.Avoirs;
using DalvoNo.Modules.Stock.Cloture;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using Microsoft.EntityFrameworkCore;

namespace Data.Tests;

/// <summary>
/// The rules the database keeps itself (ReglesBaseVentesEntreesCaisse, SortieEvenements), met
/// through the repositories the screens and the agent save with, on a database built by the
/// migrations.
/// </summary>
[Collection("base")]
public class ReglesBaseTests
{
    /// <summary>
    /// Each call gives a new context, so no two saves share tracked entities.
    /// </summary>
    private static readonly Func<DbContext> Fabrique = () => new AppDbContext();

    public ReglesBaseTests(BaseDeTest _) { }

    /// <summary>
    /// fond sets the session's opening float, which the closing amount must include.
    /// </summary>
    private static async Task<SessionSet> SessionAsync(decimal fond = 0m)
    {
        var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse 1", DescriptionCaisse = "", IsCaisse = true };
        return await new SessionRepository(Fabrique).AddAsync(new SessionSet { PosteSet = poste, DateOuverture = DateTime.Now, FondCaisse = fond });
    }

    /// <summary>A product and one lot of it in stock, received on a stock regularisation.</summary>
    private static async Task<LigneEntreeSet> LotAsync(decimal qte, string nom = "DOLIPRANE 1G")
    {
        using var db = new AppDbContext();
        // An existing depot is reused. If the database has none, a new one is saved along with the
        // lot.
        var depot = await db.Set<DepotSet>().FirstOrDefaultAsync() ?? new DepotSet { Designation = "Officine", Actif = true, IsPrincipale = true };
        // Every product gets a unique 13-character barcode taken from a new GUID.
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = nom, Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true };
        var lot = new LigneEntreeSet
        {
            Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = depot, ProduitId = produit.Id,
            Lot = "L1", Expiration = DateTime.Today.AddYears(1), Qte = qte, PrixVente = 100m, Net = 60m, CodeBarre = produit.CodeBarre, Observation = "",
        };
        db.AddRange(produit, lot);
        await db.SaveChangesAsync();
        return lot;
    }

    /// <summary>A supplier, as the suppliers' screen leaves it (prerequisite only).</summary>
    private static Guid Fournisseur(string nom) => (Guid)Lignes.Inserer("Fournisseurs", ("Id", Guid.NewGuid()), ("Nom", nom), ("Actif", true));

    private static async Task<SortieVenteLibreSet> VenteAsync(int sessionId, LigneEntreeSet lot, decimal qte, int? client = null, decimal versementSaisi = 0m)
    {
        // At 100 per unit, qte 3 gives totals of 300. With no client the sale is paid as a counter
        // sale; with a client, versementSaisi is what the client paid.
        var vente = new SortieVenteLibreSet { SessionSetId = sessionId, ClientSetId = client, Date = DateTime.Now, TotalSortie = 100m * qte, TotalNet = 100m * qte };
        (vente.Versement, vente.MontantTPE) = VenteLibreViewModel.DeriverEncaissement(client is null, vente.TotalNet, versementSaisi, 0m);
        vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot.Id, Lot = lot.Lot, Qte = qte, PrixVente = 100m, TotalVente = 100m * qte, Origine = "" });
        return await new Repository<SortieVenteLibreSet>(Fabrique).AddAsync(vente);
    }

    /// <summary>
    /// Reread without tracking so that the stock fields reflect what the database maintains.
    /// </summary>
    private static LigneEntreeSet Lot(int id)
    {
        using var db = new AppDbContext();
        return db.LigneEntrees.AsNoTracking().Single(l => l.Id == id);
    }

    private static decimal StockLot(int lot) => Lot(lot).QteStock;

    [Fact]
    public async Task Une_vente_payee_en_especes_entre_dans_la_caisse_attendue_et_une_vente_a_credit_dans_le_solde_du_client()
    {
        // The float is 1000, which the closing count must add to the takings.
        var session = await SessionAsync(fond: 1000m);
        var lot = await LotAsync(10m);
        var client = await new Repository<ClientSet>(Fabrique).AddAsync(new ClientSet { Nom = "BENALI", Prenom = "Amine" });

        await VenteAsync(session.Id, lot, 3m);                                   // 300 paid in cash
        await VenteAsync(session.Id, lot, 4m, client.Id, versementSaisi: 100m);  // 400, of which 100 paid

        using (var db = new AppDbContext())
        {
            // The expected cash is 400: the 300 counter sale plus the 100 paid on the credit sale.
            // The unpaid 300 does not count.
            Assert.Equal(400m, db.Set<SessionSet>().AsNoTracking().Single(s => s.Id == session.Id).MontantTheorique);
            var c = db.Clients.AsNoTracking().Single(c => c.Id == client.Id);
            // Its card and its family (no other beneficiary, no relation) owe the same.
            Assert.Equal((300m, 300m, 300m), (c.Solde, c.SoldeCarte, c.SoldeFamille));
        }

        // The closing counts the float and the day's takings: nothing missing.
        await new SessionRepository(Fabrique).ClotureSession(session, 1400m, null, null);
        // ClotureSession writes the figures onto the session instance it was given, so they are
        // read here without a database read.
        Assert.Equal((400m, 0m), (session.MontantTheorique, session.MontantDifference));
    }

    [Fact]
    public async Task Enregistrer_puis_modifier_une_vente_ecrit_son_historique()
    {
        var session = await SessionAsync();
        var lot = await LotAsync(10m);
        // The cashier saved on the sale is the one named as author of its history.
        var caissier = await new Repository<EmployeSet>(Fabrique).AddAsync(new EmployeSet { Nom = "SAIDI", Prenom = "Lina" });
        var vente = new SortieVenteChifaSet
        {
            SessionSetId = session.Id, EmployeSetId = caissier.Id, Date = DateTime.Now, NumeroFacture = "F-17", TotalSortie = 100m, TotalNet = 100m,
            ClientSet = new ClientSet { Nom = "BENALI", Prenom = "Amine", NSS = "1234", Rang = "00" },
        };
        var ligne = new LigneSortieChifaSet { LigneEntreesId = lot.Id, Lot = "L1", Qte = 1m, PrixVente = 100m, TotalVente = 100m, CodeCNAS = "C1", Origine = "" };
        vente.LigneSortieSets.Add(ligne);
        var depot = new Repository<SortieVenteChifaSet>(Fabrique);
        await depot.AddAsync(vente);

        // The line and the sale are still the instances that were saved. Raising the line from 1
        // to 2 units and the total to 200 is what the history must record.
        ligne.Qte = 2m;
        ligne.TotalVente = 200m;
        vente.TotalNet = 200m;
        await depot.UpdateAsync(vente);

        var historique = await new SortieEvenementsRepository().HistoriqueAsync(vente.Id);

        // The save and the edit come back as a single group, titled by the save.
        var groupe = Assert.Single(historique!);
        Assert.Equal("Vente CHIFA enregistrée — facture n° F-17", groupe.Titre);
        Assert.Equal("SAIDI Lina", groupe.Auteur);
        Assert.Contains(groupe.Details, d => d.Texte == "DOLIPRANE 1G : quantité 1 → 2");

        // Deleting the sale (its lines go with it) leaves its deletion in the journal.
        await new SortieVenteChifaRepository(Fabrique).SupprimerVenteChifaAsync(vente.Id);
        using var db = new AppDbContext();
        // Sorting by type name puts LigneRetiree before Suppression, whatever order the two events
        // were written in.
        Assert.Equal(["LigneRetiree", "Suppression"], db.SortieEvenements.AsNoTracking()
            .Where(e => e.SortieId == vente.Id && (e.Type == "Suppression" || e.Type == "LigneRetiree")).Select(e => e.Type).OrderBy(t => t).ToList());
    }

    [Fact]
    public async Task Une_ligne_de_vente_d_un_produit_bloque_est_refusee_par_la_base()
    {
        var session = await SessionAsync();
        var lot = await LotAsync(10m, "AMOXIL 1G");
        // Sales of this product must leave at least 8 units in stock.
        await new BlocagesVenteRepository(Fabrique).EnregistrerAsync(lot.ProduitId, null, 8m, "Réserve");

        // 2 leave the reserve of 8: sold. 1 more would go under it.
        await VenteAsync(session.Id, lot, 2m);
        // Stock is 10, minus 2 leaves 8, which is allowed. One more unit would leave 7, below the
        // reserve of 8, so the database refuses the line.
        var ex = await Assert.ThrowsAsync<DbUpdateException>(() => VenteAsync(session.Id, lot, 1m));

        Assert.True(RefusServeur.EstVenteBloquee(ex, out var message));
        Assert.Equal("Vente bloquée par l'administrateur : « AMOXIL 1G » doit garder au moins 8 en stock (il en resterait 7).", message);
        // The refused sale changed nothing, and the lot keeps 8.
        Assert.Equal(8m, StockLot(lot.Id));
    }

    [Fact]
    public async Task Une_entree_cloturee_et_ses_lots_ne_changent_plus_jusqu_a_la_reouverture()
    {
        var lot = await LotAsync(10m);
        // Closes the lot's regularisation entry. From then on the database refuses any change to
        // the entry's lots.
        await ClotureEntrees.CloturerAsync(Fabrique, [lot.EntreeId]);

        // The lot as the stock screen reads it, its price changed.
        var lu = Lot(lot.Id);
        lu.PrixVente = 120m;
        // The price change is refused on save, and RefusServeur recognises the refusal and gives
        // its message.
        var ex = await Assert.ThrowsAsync<DbUpdateException>(() => new Repository<LigneEntreeSet>(Fabrique).UpdateAsync(lu));
        Assert.True(RefusServeur.EstEntreeCloturee(ex, out var message));
        Assert.StartsWith($"Ce lot appartient à l'entrée n° {lot.EntreeId}, clôturée par l'administrateur", message);

        // A sale still takes its stock out of a closed entry's lot.
        var session = await SessionAsync();
        await VenteAsync(session.Id, lot, 1m);
        // Selling 1 unit from the closed entry's lot takes its stock from 10 to 9, since the
        // closing does not apply to sales.
        Assert.Equal(9m, StockLot(lot.Id));

        await ClotureEntrees.ReouvrirAsync(Fabrique, [lot.EntreeId]);
        lu = Lot(lot.Id);
        lu.PrixVente = 120m;
        // After reopening, the same price change is accepted.
        await new Repository<LigneEntreeSet>(Fabrique).UpdateAsync(lu);
        Assert.Equal(120m, Lot(lot.Id).PrixVente);
    }

    [Fact]
    public async Task Une_deuxieme_facture_du_meme_fournisseur_au_meme_numero_est_refusee()
    {
        var fournisseur = Fournisseur("GROSSISTE EST");
        var depot = new Repository<EntreeFournisseurSet>(Fabrique);
        var premiere = await depot.AddAsync(new EntreeFournisseurSet { FournisseurId = fournisseur, Numero = "FA-2026-9", DateEntree = new DateTime(2026, 12, 1) });

        // The number differs only in case and surrounding spaces, yet both the check run before
        // saving and the database treat it as the same invoice. The message quotes the number as
        // it was typed, trimmed, together with the first invoice's Id and date.
        var seconde = new EntreeFournisseurSet { FournisseurId = fournisseur, Numero = " fa-2026-9 ", DateEntree = DateTime.Today };
        var attendu = $"La facture n° fa-2026-9 de « GROSSISTE EST » est déjà enregistrée (entrée n° {premiere.Id} du 01/12/2026).";
        Assert.Equal(attendu, await FactureEnDouble.RefusAsync(seconde));
        var ex = await Assert.ThrowsAsync<DbUpdateException>(() => depot.AddAsync(seconde));
        Assert.True(RefusServeur.EstFactureEnDouble(ex, out var message));
        Assert.Equal(attendu, message);

        // A financial discount carries the invoice's number without being a second invoice.
        await depot.AddAsync(new EntreeFournisseurSet { FournisseurId = fournisseur, Numero = "FA-2026-9", DateEntree = DateTime.Today, IsRemiseFinanciere = true });
    }

    [Fact]
    public async Task Une_operation_sur_une_session_cloturee_est_refusee_en_23001()
    {
        var session = await SessionAsync();
        // Closing with a counted amount of 0 is enough to make the session refuse new operations.
        await new SessionRepository(Fabrique).ClotureSession(session, 0m, null, null);

        var ex = await Assert.ThrowsAsync<DbUpdateException>(() => new Repository<OperationCaisseSet>(Fabrique).AddAsync(new OperationCaisseSet
        {
            SessionSetId = session.Id, TypeOperationCaisse = TypeOperationCaisse.Entree, MotifOperationCaisse = MotifOperationCaisse.AlimentationCaisse, Montant = 50m,
        }));

        // SessionCloseeGuard recognises this refusal and gives a message mentioning the closed
        // session.
        Assert.True(SessionCloseeGuard.EstRefusSessionCloturee(ex, out var message));
        Assert.Contains("clôturée", message);
    }

    [Fact]
    public async Task Une_ligne_d_avoir_fournisseur_sort_du_stock_du_lot_et_le_rend_a_sa_suppression()
    {
        var lot = await LotAsync(10m);
        var fournisseur = Fournisseur("GROSSISTE OUEST");
        var avoir = await new AvoirRepository(Fabrique).AddAsync(new EntreeAvoirSet { FournisseurId = fournisseur, Numero = "AV-1", DateEntree = DateTime.Today, TotalNet = 180m });
        var lignes = new Repository<LigneAvoirSet>(Fabrique);

        // The credit-note line takes 3 units out of the lot, leaving 10 minus 3, so 7. The
        // database logs the move as an AVOIR_FOURNISSEUR stock transaction.
        var ligne = await lignes.AddAsync(new LigneAvoirSet { EntreeAvoirSetId = avoir.Id, LigneEntreeSetId = lot.Id, Qte = 3m, TotalNet = 180m });
        Assert.Equal(7m, StockLot(lot.Id));
        using (var db = new AppDbContext())
            Assert.Equal(StockTransactionType.AVOIR_FOURNISSEUR, db.StockTransactions.AsNoTracking().Single(t => t.LigneAvoirId == ligne.Id).StockTransactionType);

        // Deleting the line gives the 3 units back.
        await lignes.DeleteAsync(ligne);
        Assert.Equal(10m, StockLot(lot.Id));
    }

    [Fact]
    public async Task Une_vente_compte_dans_les_quantites_sorties_du_lot()
    {
        var session = await SessionAsync();
        var lot = await LotAsync(10m);

        var vente = await VenteAsync(session.Id, lot, 3m);
        LigneSortieSet ligne;
        using (var lecture = new AppDbContext())
            ligne = lecture.LigneSorties.AsNoTracking().Single(l => l.SortieId == vente.Id);
        ligne.Qte = 4m;
        // The line is saved through the base LigneSortieSet repository after its quantity goes
        // from 3 to 4.
        await new Repository<LigneSortieSet>(Fabrique).UpdateAsync(ligne);

        var relu = Lot(lot.Id);
        // The quantity sold follows the edited line at 4, and stock is 10 minus 4, so 6.
        Assert.Equal((4m, 6m), (relu.QteSortie, relu.QteStock));
    }

    [Fact]
    public async Task Un_lot_rattache_a_un_autre_produit_par_une_fusion_emporte_son_stock()
    {
        var gagnant = await LotAsync(10m, "PARACETAMOL 500");
        var perdant = await LotAsync(4m, "PARACETAMOL 500 MG");

        // The losing product's lot moves to the winner.
        await new ProduitsRepository(Fabrique).MergeProduitsLocallyAsync(gagnant.ProduitId, [perdant.ProduitId], false);

        using var db = new AppDbContext();
        // The winner ends with 10 plus 4, so 14, and the loser with 0.
        Assert.Equal(14m, db.Produits.AsNoTracking().Single(p => p.Id == gagnant.ProduitId).QteStock);
        Assert.Equal(0m, db.Produits.AsNoTracking().Single(p => p.Id == perdant.ProduitId).QteStock);
    }

    [Fact]
    public async Task Une_vente_enregistree_entre_dans_la_file_de_recalcul_des_statistiques()
    {
        var session = await SessionAsync();
        var lot = await LotAsync(10m);

        var vente = await VenteAsync(session.Id, lot, 1m);

        using var db = new AppDbContext();
        // Saving a sale queues it for analytics recomputation and also queues its product for
        // stock statistics.
        Assert.True(db.Set<AnalyticsRecomputeQueue>().Any(q => q.SortieId == vente.Id));
        Assert.True(db.StatsRecomputeQueue.Any(q => q.ProduitId == lot.ProduitId));
    }
}
