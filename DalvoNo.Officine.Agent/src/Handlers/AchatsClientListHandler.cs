/*
 * Serves the "achatsClient.list" agent method with one page of customer purchase entries, newest
 * first. The advanced criteria, the period and the name search in the payload narrow a single
 * query, which is counted and then paged and projected. The caller's permission decides whether
 * amounts are masked in the returned page.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DalvoNo.Models;
using BrinoVan.DomainModels.Models;
using DalvoNo.Officine.Agent.Recherche;
using Portal = DalvoNo.Portal.Contracts;
using Journal = DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Source "agent" des achats auprès des clients particuliers.
/// Les montants sont masqués sans accès aux totaux.</summary>
public class AchatsClientListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public AchatsClientListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "achatsClient.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // Read first, but applied only to the finished page at the end.
        bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        // A blank payload parses as JSON null, which falls back to page 1 at the default size.
        var periode = JsonSerializer.Deserialize<Journal.PeriodeJournalRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, Portal.Contracts.WireJson.Options)
                      ?? new Journal.PeriodeJournalRequest(null, null, null, 1, JournalConventions.TaillePageDefaut, null, false);
        // A size of 0 becomes 1, larger sizes are capped, and a page of 0 or below becomes 1.
        int taille = Math.Clamp(periode.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, periode.Page);

        using var db = _dbFactory();
        IQueryable<EntreesAchatClientSet> q = db.Set<EntreesAchatClientSet>().AsNoTracking();
        q = RechercheAvancee.Appliquer<EntreesAchatClientSet>(q, RechercheRegistry.Definitions("achats-client"), periode.CriteresJson);
        // Du starts at midnight and Au ends at the last tick of its day, so both bounds include
        // whole days.
        if (periode.Du is { } du) { var duDt = du.ToDateTime(TimeOnly.MinValue); q = q.Where(e => e.DateEntree >= duDt); }
        if (periode.Au is { } au) { var auDt = au.ToDateTime(TimeOnly.MaxValue); q = q.Where(e => e.DateEntree <= auDt); }
        if (!string.IsNullOrWhiteSpace(periode.Recherche))
        {
            var r = periode.Recherche.Trim();
            q = q.Where(e => e.CLientSet != null && (e.CLientSet.Nom.Contains(r) || e.CLientSet.Prenom.Contains(r)));
        }
        // Counted before Skip/Take, so the total covers every filtered row and not just this page.
        int total = await q.CountAsync(ct);
        // Page 3 at size 20 skips 40 rows, and entries with no employee show as "Admin".
        var items = await q.OrderByDescending(e => e.DateEntree).Skip((page - 1) * taille).Take(taille)
        .Select(e => new AchatClientJournalDto(
                e.Id,
                e.DateEntree,
                e.CLientSet != null ? (e.CLientSet.Nom + " " + e.CLientSet.Prenom) : null,
                e.EmployeSet != null ? (e.EmployeSet.Nom + " " + e.EmployeSet.Prenom) : "Admin",
                e.TotalNet,
                e.LigneEntrees.Count))
            .ToListAsync(ct);
        return MasqueTotaux.Selon(new PageJournal<AchatClientJournalDto>(items, total, page, taille, DateTime.UtcNow), voitTotaux, MasqueTotaux.SansTotaux);
    }
}
