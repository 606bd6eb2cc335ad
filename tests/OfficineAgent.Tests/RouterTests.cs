/*
 * Sends requests to the agent's method router as the portal would, and reads the results back from
 * a throw-away database that PgDatabase builds once for the whole class. Every handler in the
 * router gets the fixture's Contexte as its context factory, so rows a test writes through its own
 * context are what the handlers read. The database is shared by all tests of the class, so a test
 * that counts rows filters them to the ones it created.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;

namespace OfficineAgent.Tests;

public class RouterTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    private readonly MethodRouter _router;

    public RouterTests(PgDatabase db)
    {
        _db = db;
        _router = new MethodRouter(
            [new PingHandler(db.Contexte), new CaisseOperationAnnulerHandler(db.Contexte), new SessionsOuvertesHandler(db.Contexte),
             new LotsSortiesListHandler(db.Contexte), new DashboardHandler(db.Contexte), new SessionsListHandler(db.Contexte),
             new CommandeCreerHandler(db.Contexte, new Idempotence(db.Contexte, NullLogger<Idempotence>.Instance)),
             new CreditsClientsListHandler(db.Contexte), new FournisseurEnteteHandler(db.Contexte),
             new SessionDetailHandler(db.Contexte), new CreancesListHandler(db.Contexte)],
            NullLogger<MethodRouter>.Instance);
    }

    /// <summary>
    /// Each call gets a fresh request Guid. Employe defaults to -1, the value every request
    /// expected to succeed is sent with; 424242 is sent only where a refusal is expected.
    /// </summary>
    private Task<AgentResponse> Envoyer(string methode, string payload, long? employe = -1, int schema = 1) =>
        _router.RouterAsync(new AgentRequest(Guid.NewGuid(), methode, schema, payload, employe), CancellationToken.None);

    [Fact]
    public async Task Le_routeur_repond_au_ping_et_refuse_ce_qu_il_ne_sait_pas_traiter()
    {
        var ping = await Envoyer("PING", "{}");
        Assert.Equal("Ok", ping.Status);
        // The reply contains the same "agent_" prefix that PgDatabase gives its database names.
        Assert.Contains("agent_", ping.PayloadJson);

        var inconnue = await Envoyer("inconnue.list", "{}");
        Assert.Equal(("Unsupported", "methode_inconnue"), (inconnue.Status, inconnue.ErrorCode));
        // Schema 2 is one above the default of 1, and it is refused as too recent.
        var recent = await Envoyer("ping", "{}", schema: 2);
        Assert.Equal(("Unsupported", "schema_trop_recent"), (recent.Status, recent.ErrorCode));
    }

    [Fact]
    public async Task L_annulation_d_une_operation_de_caisse_contrepasse_une_fois_et_exige_le_droit()
    {
        int operationId;
        await using (var ctx = _db.Contexte())
        {
            var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse", IsCaisse = true };
            ctx.Add(poste);
            // Saved one step at a time because the session needs poste.Id and the operation needs
            // session.Id, and the Ids exist only after each save.
            await ctx.SaveChangesAsync();
            var session = new SessionSet { PosteSetId = poste.Id, DateOuverture = DateTime.Now.AddHours(-1) };
            ctx.Add(session);
            await ctx.SaveChangesAsync();
            var op = new OperationCaisseSet { SessionSetId = session.Id, MotifOperationCaisse = MotifOperationCaisse.Depenses, TypeOperationCaisse = TypeOperationCaisse.Sortie, Montant = 30m, Date = DateTime.Now };
            ctx.Add(op);
            await ctx.SaveChangesAsync();
            operationId = op.Id;
        }
        var payload = "{\"operationId\":" + operationId + ",\"raison\":\"erreur de saisie\"}";

        var refus = await Envoyer("caisse.operationAnnuler", payload, employe: 424242);
        Assert.Equal(("Denied", "permission_refusee"), (refus.Status, refus.ErrorCode));

        // The first cancellation succeeds and the second is refused. The reversing row checked
        // below proves the operation is reversed only once.
        Assert.Equal("Ok", (await Envoyer("caisse.operationAnnuler", payload)).Status);
        var encore = await Envoyer("caisse.operationAnnuler", payload);
        Assert.Equal(("Error", "operation_non_annulable"), (encore.Status, encore.ErrorCode));

        await using var verif = _db.Contexte();
        // SingleAsync fails if more than one row points back at the operation. The reversing row
        // keeps the Sortie type and carries the negated amount: 30 becomes -30.
        var contrepassation = await verif.Set<OperationCaisseSet>().AsNoTracking().SingleAsync(o => o.OperationAnnuleeId == operationId);
        Assert.Equal((-30m, TypeOperationCaisse.Sortie), (contrepassation.Montant, contrepassation.TypeOperationCaisse));
    }

    [Theory]
    [InlineData("creditsClients.list", "{}")]
    [InlineData("commande.fournisseurEntete", "{\"fournisseurId\":\"00000000-0000-0000-0000-000000000001\"}")]
    [InlineData("sessionCaisse.detail", "{\"sessionId\":1}")]
    [InlineData("creances.list", "{}")]
    public async Task Les_lectures_de_credits_fournisseurs_et_caisse_exigent_le_droit_de_l_ecran(string methode, string payload)
    {
        // Each screen read must refuse the unknown employee and answer the default one.
        var refus = await Envoyer(methode, payload, employe: 424242);
        Assert.Equal(("Denied", "permission_refusee"), (refus.Status, refus.ErrorCode));
        Assert.Equal("Ok", (await Envoyer(methode, payload)).Status);
    }

    [Fact]
    public async Task Les_sessions_ouvertes_les_lots_sortis_et_le_tableau_de_bord_repondent()
    {
        await using (var ctx = _db.Contexte())
        {
            var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Comptoir 2", IsCaisse = true };
            ctx.Add(poste);
            await ctx.SaveChangesAsync();
            // One open session and one session closed 20 hours ago, both on the same poste.
            ctx.AddRange(new SessionSet { PosteSetId = poste.Id, DateOuverture = DateTime.Now.AddHours(-2) },
                new SessionSet { PosteSetId = poste.Id, DateOuverture = DateTime.Now.AddDays(-1), DateCloture = DateTime.Now.AddHours(-20) });
            await ctx.SaveChangesAsync();
        }
        var ouvertes = await Envoyer("sessions.ouvertes", "{}");
        Assert.Equal("Ok", ouvertes.Status);
        // Other tests' open sessions may be in the array, so only entries for this test's poste
        // name are counted. Exactly one of them shows, the open one.
        Assert.Single(System.Text.Json.JsonDocument.Parse(ouvertes.PayloadJson!).RootElement.EnumerateArray(),
            s => s.GetProperty("poste").GetString() == "Comptoir 2");

        Assert.Equal("Ok", (await Envoyer("lotsSorties.list", "{\"page\":1}")).Status);
        Assert.Equal("Ok", (await Envoyer("dashboard.get", "{}")).Status);
    }

    [Fact]
    public async Task Un_journal_demande_sans_charge_utile_rend_sa_premiere_page()
    {
        // The payload is an empty string rather than "{}", and the reply still starts at page 1.
        var sessions = await Envoyer("sessionsCaisse.list", "");
        Assert.Equal("Ok", sessions.Status);
        Assert.Equal(1, System.Text.Json.JsonDocument.Parse(sessions.PayloadJson!).RootElement.GetProperty("page").GetInt32());
    }

    [Fact]
    public async Task Une_commande_creee_depuis_le_mobile_n_est_enregistree_qu_une_fois_avec_son_bonus()
    {
        var fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE", Actif = true };
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "DOLIPRANE 1G", Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true };
        await using (var ctx = _db.Contexte())
        {
            ctx.AddRange(fournisseur, produit);
            await ctx.SaveChangesAsync();
        }
        var payload = "{\"fournisseurId\":\"" + fournisseur.Id + "\",\"lignes\":[{\"produitId\":\"" + produit.Id
            + "\",\"qte\":10,\"prixAchat\":120,\"typeBonus\":\"UG_Qte\",\"valeurBonus\":2}]}";
        // Both calls carry the same "op-commande-1" key but different request Guids, so the replay
        // is matched by that key and not by the request id.
        Task<AgentResponse> Creer() => _router.RouterAsync(
            new AgentRequest(Guid.NewGuid(), "commande.creer", 1, payload, -1, null, "op-commande-1"), CancellationToken.None);

        var premiere = await Creer();
        var rejeu = await Creer();
        Assert.Equal(("Ok", "Ok"), (premiere.Status, rejeu.Status));
        Assert.Equal(premiere.PayloadJson, rejeu.PayloadJson);

        await using var verif = _db.Contexte();
        // SingleAsync proves the replay stored no second line. The line keeps the quantity of 10
        // and the UG_Qte bonus of 2.
        var ligne = await verif.Set<LigneCommandeSet>().AsNoTracking().SingleAsync(l => l.ProduitId == produit.Id);
        Assert.Equal((10m, TypeBonus.UG_Qte, 2m), (ligne.QteCommandee, ligne.TypeBonus, ligne.ValeurBonus));
    }
}
