/*
 * Serves one page of CHIFA medical-account invoices, newest first, filtered by advanced criteria,
 * a date range and free text. The caller's right to see totals is read from the application
 * database before the CHIFA context is opened. That flag is used only at the end, where it decides
 * how the page passes through the totals mask.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Page paginée des factures CompteMedical (source : CHIFA), avec filtres de période / recherche à la demande.</summary>
public class ChifaFacturesCmListHandler : IAgentHandler
{
    private readonly ChifaDbFactory _chifaDb;
    private readonly Func<AppDbContext> _dbFactory;
    public ChifaFacturesCmListHandler(ChifaDbFactory chifaDb, Func<AppDbContext> dbFactory)
    {
        _chifaDb = chifaDb;
        _dbFactory = dbFactory;
    }

    public string Methode => "chifaFacturesCm.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        bool voitTotaux = await GardePermission.VoitTotauxSortiesAsync(_dbFactory, requete.EmployeId, ct);
        var req = JsonSerializer.Deserialize<PeriodeJournalRequest>(requete.PayloadJson ?? "", WireJson.Options)
                  ?? new PeriodeJournalRequest(null, null, null, 1, JournalConventions.TaillePageDefaut, null, false);
        // Page size is forced into 1..TaillePageMax and page to at least 1, so a size of 0 becomes
        // 1; page 3 with size 20 skips 40 rows.
        int taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, req.Page);

        await using var db = _chifaDb.Creer();
        IQueryable<FactureCm> q = db.Set<FactureCm>().AsNoTracking();
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("chifa-cm"), req.CriteresJson);

        if (req.Du is { } du) { var d0 = du.ToDateTime(TimeOnly.MinValue); q = q.Where(f => f.DateFact >= d0); }
        // TimeOnly.MaxValue makes Au cover its whole day, so Du and Au on the same date select
        // that day from midnight to its last tick.
        if (req.Au is { } au) { var d1 = au.ToDateTime(TimeOnly.MaxValue); q = q.Where(f => f.DateFact <= d1); }
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var t = req.Recherche.Trim();
            q = q.Where(f => f.NumFact.Contains(t) || (f.NumAssure != null && f.NumAssure.Contains(t))
                             || (f.RefCm != null && f.RefCm.Contains(t)));
        }

        // The count runs after all filters but before paging, so total is every match rather than
        // the page size.
        int total = await q.CountAsync(ct);
        // NumFact breaks ties between invoices of the same date, so successive pages neither
        // overlap nor skip rows.
        var lignes = await q.OrderByDescending(f => f.DateFact).ThenByDescending(f => f.NumFact)
            .Skip((page - 1) * taille).Take(taille)
            .Select(ChifaProjections.ProjectionFactureCm)
            .ToListAsync(ct);

        var reponse = new PageJournal<ChifaFactureCmJournalDto>(
            lignes.Select(ChifaProjections.VersDto).ToList(), total, page, taille, DateTime.UtcNow);
        return MasqueTotaux.Selon(reponse, voitTotaux, MasqueTotaux.SansTotaux);
    }
}
