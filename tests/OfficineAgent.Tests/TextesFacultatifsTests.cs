/*
 * Routes vente.libre.creer and commandeClient.creer requests to their handlers over the PgDatabase
 * fixture. Each test reads the saved row back with an untracked query and compares the optional
 * text columns with null. The sale test also follows the lot's stock from 10 to 9.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts.Agent;

namespace OfficineAgent.Tests;

/// <summary>
/// What the agent's handlers leave blank is saved as null. A counter sale line carries no origin and no lot
/// text; a customer order may come without a phone or a comment.
/// </summary>
public class TextesFacultatifsTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    private readonly MethodRouter _router;

    public TextesFacultatifsTests(PgDatabase db)
    {
        _db = db;
        // VenteLibreHandler is built with idempotence, ticket printing and notification services;
        // the tests assert nothing about tickets or notifications, only the saved rows.
        _router = new MethodRouter(
            [new VenteLibreHandler(db.Contexte, new Idempotence(db.Contexte, NullLogger<Idempotence>.Instance),
                 new TicketImpression(db.Contexte, NullLogger<TicketImpression>.Instance),
                 new NotificationsOfficineService(new PharmacistNotifier(null)), NullLogger<VenteLibreHandler>.Instance),
             new CommandeClientCreerHandler(db.Contexte)],
            NullLogger<MethodRouter>.Instance);
    }

    private Task<AgentResponse> Envoyer(string methode, string payload) =>
        _router.RouterAsync(new AgentRequest(Guid.NewGuid(), methode, 1, payload, -1), CancellationToken.None);

    [Fact]
    public async Task Une_vente_au_comptoir_d_une_ligne_sans_origine_s_enregistre_et_sort_du_stock_du_lot()
    {
        // The barcode gets a random number suffix, so it varies between runs in the shared
        // database.
        var produit = new ParapharmacieSet { Id = Guid.NewGuid(), NomCommercial = "Crème hydratante", CodeBarre = "CH-" + Random.Shared.Next(1000000), Actif = true };
        // Product, lot, depot, entry and session are saved in one SaveChangesAsync, which gives
        // lot.Id and session.Id their values before the request is built.
        var lot = new LigneEntreeSet { Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" },
            DepotSet = new DepotSet { Designation = "Officine", Actif = true, IsPrincipale = true }, ProduitId = produit.Id, Lot = "L1",
            Expiration = DateTime.Today.AddYears(1), Qte = 10, PrixVente = 300m, Net = 200m, CodeBarre = produit.CodeBarre };
        var session = new SessionSet { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "Caisse 1", IsCaisse = true }, DateOuverture = DateTime.Now };
        await using (var ctx = _db.Contexte())
        {
            ctx.AddRange(produit, lot, session);
            await ctx.SaveChangesAsync();
        }

        // The line gives only the lot id and a quantity, with no origin and no lot text, which the
        // null assertions below rely on.
        var reponse = await Envoyer("vente.libre.creer", "{\"SessionSetId\":" + session.Id + ",\"Lignes\":[{\"LigneEntreeId\":" + lot.Id + ",\"Qte\":1}]}");

        Assert.Equal("Ok", reponse.Status);
        await using var verif = _db.Contexte();
        var ligne = await verif.Set<LigneSortieLibreSet>().AsNoTracking().SingleAsync(l => l.LigneEntreesId == lot.Id);
        Assert.Equal((1m, null, null), (ligne.Qte, ligne.Origine, ligne.Lot));
        // The lot was received with Qte 10; after one unit is sold, its QteStock reads 9.
        Assert.Equal(9m, (await verif.Set<LigneEntreeSet>().AsNoTracking().SingleAsync(l => l.Id == lot.Id)).QteStock);
    }

    [Fact]
    public async Task Une_commande_client_sans_telephone_ni_commentaire_s_enregistre_et_se_relit()
    {
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "AUGMENTIN 1G", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true };
        await using (var ctx = _db.Contexte())
        {
            ctx.Add(produit);
            await ctx.SaveChangesAsync();
        }

        // Property names are camel case here, while the customer-order test in
        // CommandeClientMobileTests sends Pascal case; both reach the same handler.
        var reponse = await Envoyer("commandeClient.creer", "{\"produitId\":\"" + produit.Id + "\",\"qte\":2,\"nomClient\":\"BENALI Karim\"}");

        Assert.Equal("Ok", reponse.Status);
        await using var verif = _db.Contexte();
        var commande = await verif.Set<CommandeClientSet>().AsNoTracking().SingleAsync(c => c.ProduitId == produit.Id);
        // Phone and comment were not sent at all, and both come back as null rather than as empty
        // text.
        Assert.Equal(("BENALI Karim", null, null, 2m), (commande.NomClient, commande.Telephone, commande.Commentaire, commande.Qte));
    }
}
