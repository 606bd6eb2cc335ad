/*
 * Answers the agent method "chifaBordereaux.list" with one page of CHIFA bordereaux. The payload
 * gives paging, advanced criteria and a free-text search; these filter a no-tracking query, which
 * is counted and then paged by descending IdBord into journal DTOs.
 */
using DalvoNo.Modules.CHIFA.Exploration;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

public class ChifaBordereauxListHandler : IAgentHandler
{
    private ChifaDbFactory _chifaDb;

    public ChifaBordereauxListHandler(ChifaDbFactory chifaDb)
    {
        _chifaDb = chifaDb;
    }

    public string Methode => "chifaBordereaux.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A payload that deserializes to null falls back to page 1, default page size and no
        // filters.
        var req = JsonSerializer.Deserialize<SimpleJournalRequest>(requete.PayloadJson ?? "", WireJson.Options)
                  ?? new SimpleJournalRequest(null, 1, JournalConventions.TaillePageDefaut, null);
        // A size of 0 becomes 1; anything above the maximum is capped.
        int taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, req.Page);

        // The context is disposed when the method returns, so both queries are awaited before
        // then.
        using var ctx = _chifaDb.Creer();
        var f = ctx.Set<Bordereau>().AsNoTracking();
        f = RechercheAvancee.Appliquer(f, RechercheRegistry.Definitions("chifa-bordereaux"), req.CriteresJson);
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var r = req.Recherche.Trim();
            f = f.Where(b => b.NumBord.Contains(r) || b.CodeCentre.Contains(r));
        }

        // Counted before paging, so total covers every match.
        int total = await f.CountAsync(ct);
        // Page 3 of size 20 skips 40 rows.
        var items = await f.OrderByDescending(b => b.IdBord)
            .Skip((page - 1) * taille).Take(taille)
            .Select(b => new
            {
                b.IdBord, b.NumBord, b.CodeCentre, b.Etat, b.MontVir, b.Duplicata, b.DateOuverture, b.DateCloture,
                NbFactures = b.Factures.Count, NbFacturesCm = b.FactureCms.Count
            })
            .ToListAsync(ct);

        // A null amount becomes 0 and a null duplicata flag becomes false.
        return new PageJournal<ChifaBordereauJournalDto>(
            items.Select(x => new ChifaBordereauJournalDto(
                x.IdBord, x.NumBord, x.CodeCentre, ChifaCodes.EtatBordereau(x.Etat),
                x.MontVir ?? 0m, x.Duplicata ?? false, x.NbFactures, x.NbFacturesCm,
                ChifaCodes.DateReelle(x.DateOuverture), ChifaCodes.DateReelle(x.DateCloture))).ToList(),
            total, page, taille, DateTime.UtcNow);
    }
}
