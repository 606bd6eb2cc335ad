/*
 * Two read-only handlers over the CHIFA medicament catalogue. One returns a paged list searchable
 * by advanced criteria and free text. The other returns one medicament by NumEnr together with its
 * tariff periods. Each call opens its own CHIFA context, reads without tracking and maps rows
 * through ChifaProjections. Unlike the invoice list, neither handler checks an employee
 * permission.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Découverte du catalogue CHIFA (Medicaments, lecture seule).</summary>
public class ChifaMedicamentsListHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    public ChifaMedicamentsListHandler(ChifaDbFactory chifaDb) => _chifaDb = chifaDb;

    public string Methode => "chifaMedicaments.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A blank or missing payload is replaced by the literal null, so it deserializes to null
        // and falls back to page 1 with the default size instead of throwing.
        var req = JsonSerializer.Deserialize<SimpleJournalRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                  ?? new SimpleJournalRequest(null, 1, JournalConventions.TaillePageDefaut, null);
        int taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, req.Page);

        await using var db = _chifaDb.Creer();
        IQueryable<Medicament> q = db.Set<Medicament>().AsNoTracking();
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("chifa-medicaments"), req.CriteresJson);

        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var t = req.Recherche.Trim();
            // The trimmed text is matched as a substring of name, DCI, laboratory or code. Each
            // column is null-checked first, and a row is kept if any one of them matches.
            q = q.Where(m => (m.NomCom != null && m.NomCom.Contains(t))
                             || (m.NomDci != null && m.NomDci.Contains(t))
                             || (m.Laboratoire != null && m.Laboratoire.Contains(t))
                             || (m.CodeMedic != null && m.CodeMedic.Contains(t)));
        }

        int total = await q.CountAsync(ct);
        // Rows are ordered by commercial name, then NumEnr, so successive pages do not overlap.
        var lignes = await q.OrderBy(m => m.NomCom).ThenBy(m => m.NumEnr)
            .Skip((page - 1) * taille).Take(taille)
            .Select(ChifaProjections.ProjectionMedicament)
            .ToListAsync(ct);

        return new PageJournal<ChifaMedicamentJournalDto>(
            lignes.Select(ChifaProjections.VersDto).ToList(), total, page, taille, DateTime.UtcNow);
    }
}

/// <summary>Détail d'un médicament CHIFA : fiche + tarifs.</summary>
public class ChifaMedicamentDetailHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    public ChifaMedicamentDetailHandler(ChifaDbFactory chifaDb) => _chifaDb = chifaDb;

    public string Methode => "chifaMedicament.detail";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Unlike the list handler, a missing payload reaches the deserializer here as an empty
        // string and fails with a JsonException. The literal null gives the ArgumentException.
        var req = JsonSerializer.Deserialize<ChifaMedicamentDetailRequest>(requete.PayloadJson ?? "", WireJson.Options)
                  ?? throw new ArgumentException("Charge utile absente pour chifaMedicament.detail.");

        await using var db = _chifaDb.Creer();
        var m = await db.Set<Medicament>().AsNoTracking()
            .Where(m => m.NumEnr == req.NumEnr)
            .Select(ChifaProjections.ProjectionMedicament).FirstOrDefaultAsync(ct);
        // An unknown NumEnr yields null, and the tariff query is not run.
        if (m is null) return null;

        // Tariffs come newest start date first. A missing MontantTarif is reported as 0.
        var tarifs = await db.Set<Tarif>().AsNoTracking()
            .Where(t => t.NumEnr == req.NumEnr)
            .OrderByDescending(t => t.DDebut)
            .Select(t => new { t.DDebut, t.DFin, t.MontantTarif })
            .ToListAsync(ct);

        return new ChifaMedicamentDetailDto(
            ChifaProjections.VersDto(m),
            tarifs.Select(t => new ChifaTarifDto(t.DDebut, t.DFin, t.MontantTarif ?? 0m)).ToList());
    }
}
