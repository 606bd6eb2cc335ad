/*
 * Covers three agent services over the PgDatabase fixture, with PortailFactice answering the
 * portal's HTTP calls. The Telegram drainer sends due outbox rows through the portal relay and
 * records either delivery or a failed attempt on each row. The periodic report sums one day's till
 * operations per motif. The exchange synchroniser pulls incoming transfers from the portal and
 * stores each one once.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Services;

namespace OfficineAgent.Tests;

public class ServicesTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;

    public ServicesTests(PgDatabase db) => _db = db;

    [Fact]
    public async Task La_sortie_Telegram_livre_ce_qui_est_du_et_garde_ce_qui_echoue()
    {
        // The answer depends on the request body: a body naming chat-ok gets a delivered result,
        // any other gets 503.
        var portail = new PortailFactice
        {
            // The portal's Telegram relay: one chat answers, the other is momentarily out of reach.
            Repondre = (_, corps) => corps.Contains("\"chat-ok\"")
                ? (HttpStatusCode.OK, "{\"resultat\":\"livre\",\"nomChat\":\"Pharmacien\"}")
                : (HttpStatusCode.ServiceUnavailable, "{}"),
        };
        var config = new AgentConfigStore();
        config.Definir(new AgentConfigResponse(null)); // config received, no own bot: sending goes through the portal
        var quota = new TelegramQuotaClient(portail.Auth, portail, portail.Options, NullLogger<TelegramQuotaClient>.Instance);
        var notifier = new TelegramNotifier(portail, config, quota, NullLogger<TelegramNotifier>.Instance);

        await using (var ctx = _db.Contexte())
        {
            ctx.NotificationTelegramOutbox.AddRange(
                new NotificationTelegramOutboxSet { ChatIdCible = "chat-ok", Texte = "Rupture : Doliprane" },
                new NotificationTelegramOutboxSet { ChatIdCible = "chat-ko", Texte = "Rupture : Spasfon" },
                new NotificationTelegramOutboxSet { ChatIdCible = "chat-ok", Texte = "Plus tard", NePasEnvoyerAvant = DateTime.Now.AddHours(1) });
            await ctx.SaveChangesAsync();
        }

        // Three rows: the first is delivered, the second fails, and the third is not due for an
        // hour. ViderAsync returns 1 delivered, and the portal sees two sends because the future
        // row is never tried.
        var drainer = new TelegramOutboxDrainer(_db.Contexte, notifier, quota, NullLogger<TelegramOutboxDrainer>.Instance);
        Assert.Equal(1, await drainer.ViderAsync(CancellationToken.None));

        await using var verif = _db.Contexte();
        var lignes = await verif.NotificationTelegramOutbox.AsNoTracking().OrderBy(n => n.Id).ToListAsync();
        Assert.True(lignes[0].Succes);
        Assert.NotNull(lignes[0].EnvoyeLe);
        Assert.Null(lignes[1].EnvoyeLe);      // kept for the next pass
        Assert.Equal(1, lignes[1].Tentatives);
        Assert.Equal(0, lignes[2].Tentatives); // not due yet
        Assert.Equal(2, portail.Recues.Count(r => r.Chemin == "/api/agent/v1/telegram/envoyer"));
    }

    [Fact]
    public async Task Le_rapport_periodique_totalise_la_caisse_de_sa_periode()
    {
        var jour = new DateTime(2026, 3, 10);
        await using (var ctx = _db.Contexte())
        {
            var poste = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse", IsCaisse = true };
            ctx.Add(poste);
            await ctx.SaveChangesAsync();
            var session = new SessionSet { PosteSetId = poste.Id, DateOuverture = jour.AddHours(8) };
            var veille = new SessionSet { PosteSetId = poste.Id, DateOuverture = jour.AddDays(-1).AddHours(8) };
            ctx.AddRange(session, veille);
            await ctx.SaveChangesAsync();
            // A client's sale paid 60 of 100: the database books its receipt and the credit on the client's account.
            var client = new ClientSet { Nom = "CLIENT" };
            // A sale of 100 with 60 paid, so the report must split it into 60 received and 40 on
            // credit.
            var vente = new SortieVenteLibreSet { SessionSet = session, ClientSet = client, Date = jour.AddHours(9), TotalSortie = 100m, TotalNet = 100m, Versement = 60m };
            ctx.Add(vente);
            await ctx.SaveChangesAsync();

            // Op dates each operation at its session's opening, so the operations of veille fall
            // on the day before and must stay out of the period.
            OperationCaisseSet Op(SessionSet s, MotifOperationCaisse motif, decimal montant, TypeOperationCaisse type = TypeOperationCaisse.Entree, int? sortie = null) =>
                new() { SessionSetId = s.Id, MotifOperationCaisse = motif, TypeOperationCaisse = type, Montant = montant, SortieId = sortie, Date = s.DateOuverture };
            // The 500 expense is saved first so that its id exists for the annulation row that
            // points to it.
            var annulee = Op(session, MotifOperationCaisse.Depenses, 500m, TypeOperationCaisse.Sortie);
            ctx.AddRange(
                Op(session, MotifOperationCaisse.SolderCreditClient, 25m, sortie: vente.Id),      // part of that credit paid
                Op(session, MotifOperationCaisse.Depenses, 15m, TypeOperationCaisse.Sortie),
                annulee,
                Op(veille, MotifOperationCaisse.VenteLibre, 999m));                              // other period
            await ctx.SaveChangesAsync();
            // The annulation, together with the expense it cancels, must leave the Depenses total
            // at the 15 expense alone, reported as -15.
            var annulation = Op(session, MotifOperationCaisse.Depenses, 500m);
            annulation.OperationAnnuleeId = annulee.Id;
            ctx.Add(annulation);
            await ctx.SaveChangesAsync();
        }

        var periode = PeriodesRapport.Dues(PeriodiciteRapport.Quotidien, jour.AddDays(1).AddHours(21), 20, null).Single();
        await using var db = _db.Contexte();
        var lignes = await RapportPeriodiqueService.TotauxCaisseAsync(db, periode, CancellationToken.None);

        var ventes = lignes.Single(l => l.Libelle == nameof(MotifOperationCaisse.VenteLibre));
        // VenteLibre: 60 received on one sale, 40 credit on one credit sale, and 25 of it settled
        // through the SolderCreditClient operation; the 999 of the day before is excluded.
        Assert.Equal((60m, 1, 40m, 1, 25m), (ventes.Total, ventes.Nombre, ventes.Credit, ventes.NombreCredit, ventes.Regle));
        Assert.Equal(-15m, lignes.Single(l => l.Libelle == nameof(MotifOperationCaisse.Depenses)).Total);
        Assert.Equal(25m, lignes.Single(l => l.Libelle == nameof(MotifOperationCaisse.SolderCreditClient)).Total);
        // Only VenteLibre, Depenses and SolderCreditClient give lines; the other day's sale adds
        // none.
        Assert.Equal(3, lignes.Count);
        // Remaining credit is 40 − 25 = 15; narrow and regular no-break spaces that number
        // formatting may insert become plain spaces before matching.
        Assert.Contains("reste à crédit : 15", LigneCaisseRapport.Ligne(ventes).Replace('\u00a0', ' ').Replace('\u202f', ' '));
    }

    [Fact]
    public async Task Le_synchroniseur_d_echanges_propose_un_transfert_entrant_du_portail()
    {
        var transfert = Guid.NewGuid();
        var portail = new PortailFactice
        {
            Repondre = (requete, _) => requete.RequestUri!.AbsolutePath == "/api/agent/v1/echanges/sync"
                ? (HttpStatusCode.OK, "{\"partenariats\":[],\"transfertsSortants\":[],\"nouveauCurseur\":\"2026-12-01T10:00:00\",\"transfertsEntrants\":[{\"entete\":{\"id\":\""
                    + transfert + "\",\"expediteurPharmacieId\":\"" + Guid.NewGuid() + "\",\"expediteurNom\":\"Pharmacie Voisine\",\"destinatairePharmacieId\":\""
                    + Guid.Empty + "\",\"destinataireNom\":\"Officine\",\"sortieLocaleId\":7,\"reference\":\"ECH-7\",\"dateDocument\":\"2026-12-01T09:00:00\",\"statut\":\"EnAttente\",\"totalNet\":540,\"nbLignes\":1,\"motifRefus\":\"\",\"creeLeUtc\":\"2026-12-01T09:00:00\"},\"lignes\":[]}]}")
                : (HttpStatusCode.NotFound, "{}"),
        };
        var synchro = new EchangeSynchroniseur(_db.Contexte, portail.Auth, portail, portail.Options, NullLogger<EchangeSynchroniseur>.Instance);

        // The first pass stores the transfer and returns 1; the second receives the same transfer
        // again and returns 0, so a known transfer id is not stored twice.
        Assert.Equal(1, await synchro.PasseAsync(CancellationToken.None));
        Assert.Equal(0, await synchro.PasseAsync(CancellationToken.None));
        await using var verif = _db.Contexte();
        var entrant = await verif.EchangeEntrants.AsNoTracking().SingleAsync(e => e.Id == transfert);
        // The stored transfer starts with local status Nouveau, whatever status the sender
        // reported.
        Assert.Equal(("ECH-7", 540m, StatutEchangeEntrant.Nouveau), (entrant.Reference, entrant.TotalNet, entrant.StatutLocal));
    }
}
