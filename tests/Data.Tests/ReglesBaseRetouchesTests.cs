/*
 * Each test builds its own session, lot and sale through helpers that save through the program's
 * repositories. Every repository gets Fabrique, so each call works in a fresh AppDbContext.
 * Results are then read back through new no-tracking contexts, so the asserts see what the
 * database holds after its own rules have run. The classes in the "base" collection share one
 * BaseDeTest fixture and therefore one database, which is why every row a test creates carries
 * unique keys.
 */
using DalvoNo.Core.DataAccess;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;
using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Sorties.Historique;
using DalvoNo.Modules.Sorties.Ventes.VenteLibre;
using DalvoNo.Modules.Stock.LigneEntrees;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;
using Microsoft.EntityFrameworkCore;

namespace Data.Tests;

/// <summary>
/// The database rules met by a client merge and an operation cancelled on a closed session, an
/// unsold lot deleted, a sale edited after its receipt was cancelled and the sale history's
/// counter client, through the repositories and steps the screens use.
/// </summary>
[Collection("base")]
public class ReglesBaseRetouchesTests
{
    /// <summary>
    /// Called once per unit of work, so repositories never share a context or its tracked entities.
    /// </summary>
    private static readonly Func<DbContext> Fabrique = () => new AppDbContext();

    /// <summary>
    /// xUnit passes in the collection's shared fixture. The parameter only ties this class to it;
    /// the fixture is not kept.
    /// </summary>
    public ReglesBaseRetouchesTests(BaseDeTest _) { }

    /// <summary>
    /// The till's serial number is a fresh GUID on each call, so sessions from different tests
    /// never share a till. The till is saved with the session through its navigation property.
    /// </summary>
    private static async Task<SessionSet> SessionAsync()
    {
        var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse 1", IsCaisse = true };
        return await new SessionRepository(Fabrique).AddAsync(new SessionSet { PosteSet = poste, DateOuverture = DateTime.Now });
    }

    /// <summary>A product and one lot of it in stock, received on a stock regularisation.</summary>
    private static async Task<LigneEntreeSet> LotAsync(decimal qte)
    {
        using var db = new AppDbContext();
        // The first existing depot is reused. Only when the database has none is a new depot added
        // along with the lot.
        var depot = await db.Set<DepotSet>().FirstOrDefaultAsync() ?? new DepotSet { Designation = "Officine", Actif = true, IsPrincipale = true };
        // The barcode is the first 13 hex characters of a new GUID, so it is unique per product.
        // The lot copies the same barcode.
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "DOLIPRANE 1G", Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true };
        var lot = new LigneEntreeSet
        {
            Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = depot, ProduitId = produit.Id,
            Lot = "L1", Expiration = DateTime.Today.AddYears(1), Qte = qte, PrixVente = 100m, Net = 60m, CodeBarre = produit.CodeBarre,
        };
        // Adding the product explicitly is needed because the lot links to it only through
        // ProduitId. The regularisation entry and a new depot are saved through the lot's
        // navigations, all in one SaveChanges.
        db.AddRange(produit, lot);
        await db.SaveChangesAsync();
        return lot;
    }

    /// <summary>
    /// Prices are fixed at 100 per unit, so qte 4 gives totals of 400. DeriverEncaissement receives
    /// "no client" as its first argument, along with the total, the typed payment and a card amount
    /// of 0. The test comments read a counter sale as paid in full and a client sale as paid by the
    /// typed amount, for example 100 out of 400.
    /// </summary>
    private static async Task<SortieVenteLibreSet> VenteAsync(int sessionId, LigneEntreeSet lot, decimal qte, int? client = null, decimal versementSaisi = 0m)
    {
        var vente = new SortieVenteLibreSet { SessionSetId = sessionId, ClientSetId = client, Date = DateTime.Now, TotalSortie = 100m * qte, TotalNet = 100m * qte };
        (vente.Versement, vente.MontantTPE) = VenteLibreViewModel.DeriverEncaissement(client is null, vente.TotalNet, versementSaisi, 0m);
        vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot.Id, Lot = lot.Lot, Qte = qte, PrixVente = 100m, TotalVente = 100m * qte });
        return await new Repository<SortieVenteLibreSet>(Fabrique).AddAsync(vente);
    }

    /// <summary>The employee types their PIN when the critical action asks for it.</summary>
    private sealed class PinSaisi : ICriticalActionGate
    {
        /// <summary>
        /// Both checks always pass, so the cancellation goes ahead as if the PIN had been typed.
        /// </summary>
        public Task<bool> RequireAsync(string resource = null, string action = null) => Task.FromResult(true);
        public bool RequireIdentity(string resource = null, string action = null) => true;
    }

    /// <summary>The cancellation step of the cash journal.</summary>
    private static AnnulationOperationCaisseService Annulation() =>
        new(Fabrique, new Repository<OperationCaisseSet>(Fabrique), null!, new PinSaisi(), null!);

    /// <summary>
    /// The receipt is the single Entree cash operation pointing at the sale. Single throws if the
    /// sale has none or more than one.
    /// </summary>
    private static int Recu(int venteId)
    {
        using var db = new AppDbContext();
        return db.Set<OperationCaisseSet>().AsNoTracking().Single(o => o.SortieId == venteId && o.TypeOperationCaisse == TypeOperationCaisse.Entree).Id;
    }

    /// <summary>
    /// Read without tracking in a new context, so the figures are those the database wrote after
    /// closing or cancelling.
    /// </summary>
    private static SessionSet Session(int id)
    {
        using var db = new AppDbContext();
        return db.Set<SessionSet>().AsNoTracking().Single(s => s.Id == id);
    }

    [Fact]
    public async Task Fusionner_un_client_qui_a_paye_dans_une_session_cloturee()
    {
        var session = await SessionAsync();
        var lot = await LotAsync(10m);
        var clients = new ClientsRepository(Fabrique);
        var principal = await clients.AddAsync(new ClientSet { Nom = "BENALI", Prenom = "Amine" });
        var doublon = await clients.AddAsync(new ClientSet { Nom = "BENALI", Prenom = "Amine " });
        // The duplicate client owes 300, which is the 400 total minus the 100 paid.
        await VenteAsync(session.Id, lot, 4m, doublon.Id, versementSaisi: 100m);   // 400, of which 100 paid
        // The counted cash equals the 100 taken, so the session closes with no difference.
        await new SessionRepository(Fabrique).ClotureSession(session, 100m, null, null);
        using (var media = new MediaDbContext())
            await media.Database.MigrateAsync();   // as the program starts (Demarrage): the merge moves voice notes too

        await clients.MergeClientsAsync(principal.Id, [doublon.Id]);

        using var db = new AppDbContext();
        // The duplicate's 300 debt now sits on the principal client. The closed session keeps a
        // theoretical amount of 100 and a difference of 0, so the merge leaves it untouched.
        Assert.Equal(300m, db.Clients.AsNoTracking().Single(c => c.Id == principal.Id).Solde);
        Assert.Equal((100m, 0m), (Session(session.Id).MontantTheorique, Session(session.Id).MontantDifference));
    }

    [Fact]
    public async Task Annuler_une_operation_d_une_session_cloturee_recalcule_son_theorique_et_son_ecart()
    {
        var session = await SessionAsync();
        var lot = await LotAsync(10m);
        var vente = await VenteAsync(session.Id, lot, 3m);   // 300 paid in cash
        await new SessionRepository(Fabrique).ClotureSession(session, 300m, null, null);

        // The cancellation is allowed even though the session is closed.
        Assert.True(await Annulation().AnnulerAsync(Recu(vente.Id), "erreur de caisse"));

        // The theoretical amount drops from 300 to 0. The counted 300 stays, so the difference is
        // recomputed as 300.
        Assert.Equal((0m, 300m), (Session(session.Id).MontantTheorique, Session(session.Id).MontantDifference));
    }

    [Fact]
    public async Task Supprimer_un_lot_non_vendu_emporte_ses_mouvements_et_rend_le_stock_du_produit()
    {
        var lot = await LotAsync(10m);
        var lots = new LigneEntreeRepository(Fabrique);
        // A lot that no sale line takes from may be deleted.
        Assert.Equal(0, await lots.CompterSortiesDuLotAsync(lot.Id));

        // The lot is reread through the repository so that DeleteAsync gets the stored entity.
        await lots.DeleteAsync((await lots.GetFirstOrDefaultAsync(l => l.Id == lot.Id))!);

        using var db = new AppDbContext();
        Assert.False(db.StockTransactions.Any(t => t.LigneEntreeId == lot.Id));
        // The product's stock came only from this lot's 10, so deleting the lot takes it back to
        // 0.
        Assert.Equal(0m, db.Produits.AsNoTracking().Single(p => p.Id == lot.ProduitId).QteStock);
    }

    [Fact]
    public async Task Une_vente_modifiee_apres_l_annulation_de_son_encaissement_retrouve_son_operation()
    {
        var session = await SessionAsync();
        var lot = await LotAsync(10m);
        var vente = await VenteAsync(session.Id, lot, 3m);   // 300 paid in cash
        // No reason is given, so the service's default is used.
        Assert.True(await Annulation().AnnulerAsync(Recu(vente.Id)));

        // The sale raised to 400, paid in full.
        var ligne = vente.LigneSortieSets.Single();
        (ligne.Qte, ligne.TotalVente) = (4m, 400m);
        (vente.TotalSortie, vente.TotalNet) = (400m, 400m);
        (vente.Versement, vente.MontantTPE) = VenteLibreViewModel.DeriverEncaissement(true, vente.TotalNet, 0m, 0m);
        // The sale object still holds the Id and line from its creation. UpdateAsync saves it in a
        // new context.
        await new Repository<SortieVenteLibreSet>(Fabrique).UpdateAsync(vente);

        // The sale's cash operation counts again, and at the new total of 400.
        Assert.Equal(400m, Session(session.Id).MontantTheorique);
        using var db = new AppDbContext();
        // After the edit, no operation in the session still points at a cancelled operation.
        Assert.False(db.Set<OperationCaisseSet>().Any(o => o.SessionSetId == session.Id && o.OperationAnnuleeId != null));
    }

    [Fact]
    public async Task Une_vente_passee_a_un_autre_client_apres_l_annulation_de_son_encaissement_laisse_le_premier_quitte()
    {
        var session = await SessionAsync();
        var lot = await LotAsync(10m);
        var clients = new ClientsRepository(Fabrique);
        var premier = await clients.AddAsync(new ClientSet { Nom = "SAIDI", Prenom = "Lina" });
        var second = await clients.AddAsync(new ClientSet { Nom = "SAIDI", Prenom = "Nadia" });
        // The sale is 400, of which 100 is paid, and is first charged to the first client. Its
        // receipt is then cancelled.
        var vente = await VenteAsync(session.Id, lot, 4m, premier.Id, versementSaisi: 100m);   // 400, of which 100 paid
        Assert.True(await Annulation().AnnulerAsync(Recu(vente.Id)));

        // Moving the sale to the other client must move its remaining 300 as well.
        vente.ClientSetId = second.Id;
        await new Repository<SortieVenteLibreSet>(Fabrique).UpdateAsync(vente);

        using var db = new AppDbContext();
        // The first client owes nothing any more. The second client carries 400 minus the 100
        // paid.
        Assert.Equal(0m, db.Clients.AsNoTracking().Single(c => c.Id == premier.Id).Solde);
        Assert.Equal(300m, db.Clients.AsNoTracking().Single(c => c.Id == second.Id).Solde);
    }

    [Fact]
    public async Task L_historique_d_une_vente_au_comptoir_rattachee_a_un_client_dit_comptoir()
    {
        var session = await SessionAsync();
        var lot = await LotAsync(10m);
        // The CHIFA sale is saved with no client, which makes it a counter sale.
        var vente = new SortieVenteChifaSet { SessionSetId = session.Id, Date = DateTime.Now, NumeroFacture = "F-18", TotalSortie = 100m, TotalNet = 100m };
        vente.LigneSortieSets.Add(new LigneSortieChifaSet { LigneEntreesId = lot.Id, Lot = lot.Lot, Qte = 1m, PrixVente = 100m, TotalVente = 100m, CodeCNAS = "C1" });
        var depot = new Repository<SortieVenteChifaSet>(Fabrique);
        await depot.AddAsync(vente);
        var client = await new ClientsRepository(Fabrique).AddAsync(new ClientSet { Nom = "SAIDI", Prenom = "Lina", NSS = "1234", Rang = "00" });

        vente.ClientSetId = client.Id;
        await depot.UpdateAsync(vente);

        // Group titles and detail texts are flattened into one list, so the beneficiary change can
        // be found wherever it was written.
        var historique = await new SortieEvenementsRepository().HistoriqueAsync(vente.Id);
        Assert.Contains("Bénéficiaire : comptoir → SAIDI Lina", historique!.SelectMany(g => g.Details.Select(d => d.Texte).Prepend(g.Titre)));
    }
}
