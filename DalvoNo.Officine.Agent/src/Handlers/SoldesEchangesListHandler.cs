/*
 * Serves the "soldesEchanges.list" agent request by reading an optional JSON payload, bounding the
 * page number and page size, and filtering partner pharmacies by advanced criteria and by name. It
 * then counts every match and returns one page of balance records, ordered by name. Each call
 * opens its own database context and disposes of it when done.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Liste paginée des soldes de pharmacies partenaires.
/// </summary>
public class SoldesEchangesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public SoldesEchangesListHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "soldesEchanges.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A blank payload, or JSON that deserializes to null, falls back to page 1 with the
        // default page size.
        var req = (string.IsNullOrWhiteSpace(requete.PayloadJson)
                      ? null
                      : JsonSerializer.Deserialize<SimpleJournalRequest>(requete.PayloadJson, WireJson.Options))
                  ?? new SimpleJournalRequest(null, 1, JournalConventions.TaillePageDefaut, null);

        // For example, a size of 0 becomes 1 and a size above the maximum becomes the maximum.
        var taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, req.Page);

        await using var db = _dbFactory();

        // AsNoTracking : lecture pure, pas de creation d'EntityEntry par ligne.
        var baseQ = db.Set<PharmaciePartenaireSet>().AsNoTracking();

        // Recherche avancée
        baseQ = RechercheAvancee.Appliquer(baseQ, RechercheRegistry.Definitions("soldes-echanges"), req.CriteresJson);

        var recherche = req.Recherche;
        if (!string.IsNullOrWhiteSpace(recherche))
        {
            var lc = recherche.Trim();
            baseQ = baseQ.Where(p => p.Nom.Contains(lc));
        }

        // The count runs before paging, so the total covers every match.
        var total = await baseQ.CountAsync(ct);
        // Ordering by Id after Nom keeps pages from overlapping when names tie. For example, page
        // 3 with size 20 skips 40 rows.
        var items = await baseQ.OrderBy(p => p.Nom).ThenBy(p => p.Id)
            .Skip((page - 1) * taille)
            .Take(taille)
            .Select(p => new PharmaciePartenaireSoldeDto(p.Id, p.Nom, p.Telephone1, p.SoldeGlobal))
            .ToListAsync(ct);
        return new PageJournal<PharmaciePartenaireSoldeDto>(items, total, page, taille, DateTime.UtcNow);
    }
}
