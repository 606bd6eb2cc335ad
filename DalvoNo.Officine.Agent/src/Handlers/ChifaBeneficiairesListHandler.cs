/*
 * Answers the agent method "chifaBeneficiaires.list" with one page of beneficiaries read from the
 * CHIFA database. The payload gives paging, advanced criteria and an optional search text. These
 * narrow one query, which is counted first and then sorted, paged and projected to DTOs.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DalvoNo.Core;
using DalvoNo.Officine.Agent;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Modules.CHIFA;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Liste paginée des bénéficiaires (le fichier d'assurance), par numéro
/// d'assuré, nom ou prénom.</summary>
public sealed class ChifaBeneficiairesListHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    public ChifaBeneficiairesListHandler(ChifaDbFactory chifaDb) => _chifaDb = chifaDb;
    public string Methode => "chifaBeneficiaires.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty or blank payload becomes the JSON literal "null", which falls back to page 1
        // with the default page size and no filters.
        var r = JsonSerializer.Deserialize<SimpleJournalRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                ?? new SimpleJournalRequest(null, 1, JournalConventions.TaillePageDefaut, null);
        // A page size of 0 or less becomes 1, and a size above the maximum is capped.
        var taille = Math.Clamp(r.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, r.Page);

        using var ctx = _chifaDb.Creer();
        var q = ctx.Set<Beneficiaire>().AsNoTracking();
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("chifa-beneficiaires"), r.CriteresJson);
        if (!string.IsNullOrWhiteSpace(r.Recherche))
        {
            var needle = r.Recherche.Trim();
            // Matches the trimmed text anywhere in the insured number, or in the surname or first
            // name when those are present.
            q = q.Where(b => b.NumAssure.Contains(needle)
                             || (b.Nom != null && b.Nom.Contains(needle))
                             || (b.Prenom != null && b.Prenom.Contains(needle)));
        }

        // Counted before paging, so the total covers every match.
        var total = await q.CountAsync(ct);
        // Page 3 of size 20 skips 40 rows.
        var items = await q.OrderBy(b => b.NumAssure).ThenBy(b => b.RangAd)
                           .Skip((page - 1) * taille).Take(taille)
                           .Select(b => new ChifaBeneficiaireJournalDto(
                               b.NumAssure, b.RangAd, b.Nom, b.Prenom, b.Factures.Count))
                           .ToListAsync(ct);
        return new PageJournal<ChifaBeneficiaireJournalDto>(items, total, page, taille, DateTime.UtcNow);
    }
}
