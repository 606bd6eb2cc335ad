// Stand-in for the DalvoNo portal (see Program.cs): the routes the agent's background services call.
//   GET  /api/agent/v1/echanges/sync[?depuis=]             EchangeSyncReponse: transfers proposed to this pharmacy
//   POST /api/agent/v1/echanges/transferts                 EchangeTransfertPush (an exchange sent) -> EchangeTransfertDto
//   POST /api/agent/v1/echanges/transferts/{id}/accepter|refuser|annuler   decision on a transfer, printed
//   GET  /api/agent/v1/boutique/commandes[?depuis=]         BoutiqueSyncResponse: online-shop orders for this pharmacy
//   POST /api/agent/v1/boutique/commandes/{id}/statut       CommandeBoutiqueStatutRequest -> CommandeBoutiqueStatutResponse
//   POST /api/agent/v1/boutique/vitrine                     VitrinePushRequest -> VitrinePushResponse
//   POST /api/agent/v1/snapshots                            SnapshotPush, printed
// What a partner pharmacy or a shop customer would do is posted to the stand-in's own admin routes (no token):
//   POST /admin/echanges            an EchangeTransfertDetailDto proposed by a partner
//   POST /admin/boutique/commandes  a CommandeBoutiqueDto placed by a customer
using System.Collections.Concurrent;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Boutique;
using DalvoNo.Portal.Contracts.Echanges;

namespace Portal;

public static class ServicesAgent
{
    private static readonly ConcurrentDictionary<Guid, EchangeTransfertDetailDto> Transferts = new();
    private static readonly ConcurrentDictionary<Guid, CommandeBoutiqueDto> Commandes = new();

    public static void MapServicesAgent(this RouteGroupBuilder agentV1, WebApplication app, PortalEtat etat)
    {
        app.MapPost("/admin/echanges", (EchangeTransfertDetailDto transfert) =>
        {
            Transferts[transfert.Entete.Id] = transfert;
            Console.WriteLine($"Échange proposé par {transfert.Entete.ExpediteurNom} : {transfert.Entete.Reference} ({transfert.Lignes.Count} ligne(s)).");
            return Results.NoContent();
        });
        app.MapPost("/admin/boutique/commandes", (CommandeBoutiqueDto commande) =>
        {
            Commandes[commande.Id] = commande;
            Console.WriteLine($"Commande boutique {commande.Numero} de {commande.NomClient}.");
            return Results.NoContent();
        });

        agentV1.MapGet("/echanges/sync", () => Results.Ok(new EchangeSyncReponse(
            [], Transferts.Values.OrderBy(t => t.Entete.CreeLeUtc).ToList(), [], DateTime.UtcNow)));

        agentV1.MapPost("/echanges/transferts", (EchangeTransfertPush push) =>
        {
            Console.WriteLine($"Échange envoyé : sortie {push.SortieLocaleId} vers {push.DestinatairePharmacieId}, {push.Lignes.Count} ligne(s), net {push.TotalNet}.");
            return Results.Ok(new EchangeTransfertDto(Guid.NewGuid(), etat.PharmacieId, etat.NomOfficine, push.DestinatairePharmacieId,
                "", push.SortieLocaleId, push.Reference ?? "", push.DateDocument, StatutTransfertEchange.EnAttente,
                push.TotalNet, push.TotalRemise, push.Lignes.Count, "", DateTime.UtcNow, null));
        });

        agentV1.MapPost("/echanges/transferts/{id:guid}/{decision}", (Guid id, string decision, HttpContext http) =>
        {
            var statut = decision switch
            {
                "accepter" => StatutTransfertEchange.Acceptee,
                "refuser" => StatutTransfertEchange.Refusee,
                "annuler" => StatutTransfertEchange.Annulee,
                _ => (StatutTransfertEchange?)null,
            };
            if (statut is null) return Results.NotFound();
            if (Transferts.TryGetValue(id, out var t))
                Transferts[id] = t with { Entete = t.Entete with { Statut = statut.Value, DecideLeUtc = DateTime.UtcNow } };
            Console.WriteLine($"Transfert {id} : {statut}.");
            return Results.NoContent();
        });

        agentV1.MapGet("/boutique/commandes", () => Results.Ok(new BoutiqueSyncResponse(Commandes.Values.ToList(), DateTime.UtcNow)));

        agentV1.MapPost("/boutique/commandes/{id:guid}/statut", (Guid id, CommandeBoutiqueStatutRequest demande) =>
        {
            if (Commandes.TryGetValue(id, out var c))
                Commandes[id] = c with { Statut = demande.Statut, MotifAnnulation = demande.Motif, ModifieLeUtc = DateTime.UtcNow };
            Console.WriteLine($"Commande boutique {id} : {demande.Statut}{(demande.Motif is null ? "" : " — " + demande.Motif)}.");
            return Results.Ok(new CommandeBoutiqueStatutResponse(id, demande.Statut, DateTime.UtcNow));
        });

        agentV1.MapPost("/boutique/vitrine", (VitrinePushRequest vitrine) =>
        {
            Console.WriteLine($"Vitrine publiée : {vitrine.Articles.Count} article(s), {vitrine.Retires.Count} retiré(s) (empreinte {vitrine.Empreinte[..Math.Min(12, vitrine.Empreinte.Length)]}).");
            return Results.Ok(new VitrinePushResponse(vitrine.Articles.Count, 0, vitrine.Retires.Count, false));
        });

        agentV1.MapPost("/snapshots", (SnapshotPush instantane) =>
        {
            Console.WriteLine($"Instantané {instantane.Kind} ({instantane.PayloadJson.Length} caractères, {instantane.GenereLeUtc:O}).");
            return Results.NoContent();
        });
    }
}
