/*
 * Returns one page of a customer's till movements, newest first, for the agent method
 * "clientMouvements.list". It reads paging from the JSON payload, clamps page and size, counts all
 * of the customer's movements, then fetches one slice labelled "Entrée" or "Sortie".
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

public class ClientMouvementsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public ClientMouvementsListHandler(Func<AppDbContext> dbFactory) { _dbFactory = dbFactory; }
    public string Methode => "clientMouvements.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A blank payload is replaced by JSON "null", so it falls back to the request built with
        // 0.
        var req = System.Text.Json.JsonSerializer.Deserialize<ClientMouvementsRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                  ?? new ClientMouvementsRequest(0);
        var taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        // Page 0 or below becomes 1, so the skip offset is never negative.
        var page = Math.Max(1, req.Page);

        using var db = _dbFactory();
        var q = db.Set<OperationCaisseSet>().AsNoTracking().Where(o => o.ClientSetId == req.ClientId);
        // The total is counted before paging, so it covers every movement of the customer.
        var total = await q.CountAsync(ct);
        // Sorting by Id after Date gives movements with the same date a fixed order, so they
        // neither repeat nor go missing across pages.
        var items = await q.OrderByDescending(o => o.Date).ThenByDescending(o => o.Id)
            .Skip((page - 1) * taille).Take(taille)
            .Select(o => new ClientMouvementDto(
                o.Date,
                // Entrée = 0 (TypeOperationCaisse)
                (int)o.TypeOperationCaisse == 0 ? "Entrée" : "Sortie",
                o.Montant,
                o.Observation))
            .ToListAsync(ct);
        return new PageJournal<ClientMouvementDto>(items, total, page, taille, DateTime.UtcNow);
    }
}
