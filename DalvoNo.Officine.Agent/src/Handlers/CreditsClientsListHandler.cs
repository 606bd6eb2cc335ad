/*
 * Serves the "creditsClients.list" agent method, returning one page of clients whose balance is
 * non-zero. It reads paging and search options from the JSON payload and checks the caller's Read
 * permission on "ClientsCredit". It then filters with the "credits-clients" advanced criteria and
 * free-text search, and counts and pages the rows. A second query marks which clients on the page
 * have cash operations.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

public class CreditsClientsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public CreditsClientsListHandler(Func<AppDbContext> dbFactory) { _dbFactory = dbFactory; }
    public string Methode => "creditsClients.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A payload that is the JSON literal null falls back to a default request.
        var req = System.Text.Json.JsonSerializer.Deserialize<SimpleJournalRequest>(requete.PayloadJson ?? "", WireJson.Options)
                  ?? new SimpleJournalRequest();
        // Size 0 becomes 1 and sizes above the maximum are capped; a page below 1 becomes 1.
        var taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, req.Page);

        // The permission check runs before any data query.
        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "ClientsCredit", "Read", ct);
        using var db = _dbFactory();
        var q = db.Set<ClientSet>().AsNoTracking().Where(c => c.Solde != 0);

        // Recherche avancée (quick-filter du registry "credits-clients")
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("credits-clients"), req.CriteresJson);
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var s = req.Recherche.Trim();
            q = q.Where(c => c.Nom.Contains(s) || c.Prenom.Contains(s)
                || (c.NSS != null && c.NSS.Contains(s)) || (c.Telephone != null && c.Telephone.Contains(s)));
        }

        // The total is counted after filtering but before paging, so it covers every match.
        var total = await q.CountAsync(ct);
        // Ordering by Id keeps pages stable; for example, page 3 of size 20 skips 40 rows.
        var pageData = await q.OrderByDescending(c => c.Id).Skip((page - 1) * taille).Take(taille)
            .Select(c => new { c.Id, c.Nom, c.Prenom, c.NSS, c.Rang, c.Telephone, c.Solde, c.SoldeCarte }).ToListAsync(ct);

        var ids = pageData.Select(x => x.Id).ToList();
        // One query covers only this page's ids, and the HashSet gives fast lookups below.
        var avecMouvements = new HashSet<int>(await db.Set<OperationCaisseSet>().AsNoTracking()
            .Where(o => o.ClientSetId != null && ids.Contains(o.ClientSetId!.Value))
            .Select(o => o.ClientSetId!.Value).Distinct().ToListAsync(ct));

        var items = pageData.Select(c => new ClientCreditJournalDto(
            c.Id, $"{c.Nom} {c.Prenom}", c.NSS, c.Rang, c.Telephone, c.Solde, c.SoldeCarte, avecMouvements.Contains(c.Id))).ToList();
        return new PageJournal<ClientCreditJournalDto>(items, total, page, taille, DateTime.UtcNow);
    }
}
