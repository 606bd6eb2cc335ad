/*
 * Sends the mobile customer-order methods through a MethodRouter over the PgDatabase fixture, as
 * the agent receives them. Each test seeds a product and creates an order with
 * commandeClient.creer. It reads the new id from the reply, then either lists active orders or
 * changes the status. The result is checked in the reply and, for the status, in the database.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Handlers;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace OfficineAgent.Tests;

/// <summary>
/// A customer order recorded from the mobile app (commandeClient.creer) is listed among the
/// active orders (commandesClients.list), as one entered at the desktop is.
/// </summary>
public class CommandeClientMobileTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    /// <summary>
    /// Only the status handler gets an Idempotence service; the second test reaches it by sending
    /// an OperationId.
    /// </summary>
    private readonly MethodRouter _router = new(
        [new CommandeClientCreerHandler(db.Contexte), new CommandesClientsListHandler(db.Contexte),
         new CommandeClientStatutHandler(db.Contexte, new Idempotence(db.Contexte, NullLogger<Idempotence>.Instance))],
        NullLogger<MethodRouter>.Instance);

    /// <summary>
    /// Every request goes out with a fresh request id, schema version 1 and employee value -1.
    /// </summary>
    private Task<AgentResponse> Envoyer(string methode, string payload) =>
        _router.RouterAsync(new AgentRequest(Guid.NewGuid(), methode, 1, payload, -1), CancellationToken.None);

    [Fact]
    public async Task Une_commande_client_creee_depuis_le_mobile_figure_dans_la_liste_des_commandes()
    {
        // The barcode is the first 13 characters of a new Guid, so each run inserts a distinct
        // product into the shared database.
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "DOLIPRANE 1G", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true };
        await using (var ctx = db.Contexte())
        {
            ctx.Add(produit);
            await ctx.SaveChangesAsync();
        }

        var creee = await Envoyer("commandeClient.creer", "{\"ProduitId\":\"" + produit.Id + "\",\"Qte\":2,\"NomClient\":\"Mme Saidi\"}");
        var id = JsonSerializer.Deserialize<CommandeClientCreeeDto>(creee.PayloadJson!, WireJson.Options)!.Id;
        var liste = await Envoyer("commandesClients.list", "{}");

        Assert.Equal("Ok", liste.Status);
        // Other tests may leave orders in the same database, so the order is found by its id
        // rather than by its position in the list.
        var commande = Assert.Single(JsonSerializer.Deserialize<List<CommandeClientDto>>(liste.PayloadJson!, WireJson.Options)!, c => c.Id == id);
        Assert.Equal((produit.Id, "Mme Saidi", 2m, StatutCommandeClientMobile.EnAttente), (commande.ProduitId, commande.Client, commande.Qte, commande.Statut));
    }

    [Fact]
    public async Task Un_statut_change_depuis_le_mobile_avec_un_identifiant_d_operation_est_ecrit()
    {
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "SPASFON", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true };
        await using (var ctx = db.Contexte()) { ctx.Add(produit); await ctx.SaveChangesAsync(); }
        var creee = await Envoyer("commandeClient.creer", "{\"ProduitId\":\"" + produit.Id + "\",\"Qte\":1,\"NomClient\":\"M. Amrani\"}");
        var id = JsonSerializer.Deserialize<CommandeClientCreeeDto>(creee.PayloadJson!, WireJson.Options)!.Id;

        var statut = await _router.RouterAsync(new AgentRequest(Guid.NewGuid(), "commandeClient.statut", 1,
            "{\"CommandeClientId\":" + id + ",\"Statut\":\"Disponible\"}", -1, OperationId: Guid.NewGuid().ToString()), CancellationToken.None);

        // The status reply carries the order id, as text, as its whole payload.
        Assert.Equal(("Ok", "" + id), (statut.Status, statut.PayloadJson));
        await using var verif = db.Contexte();
        // A fresh context reads the row, so the stored status is checked rather than a tracked
        // copy.
        Assert.Equal(StatutCommandeClient.Disponible, (await verif.Set<CommandeClientSet>().FindAsync(id))!.Statut);
    }
}
