/*
 * Serves the "inventaires.journal" agent method: it parses a period-journal request from the
 * payload, narrows inventory sessions by advanced criteria, opening-date range and employee name,
 * and returns one page ordered by latest opening date with the full match count. The
 * totals-visibility flag, read first, is handed to MasqueTotaux.Selon along with the built page.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Journal Inventaires (sessions d'inventaire de stock) sur une période.
/// On s'appuie sur <see cref="InventairesSet"/> et sa navigation <c>EmployeSet</c>.
/// La date est <c>DateOuverture</c>. N'applique aucun ajustement de stock.
/// </summary>
public class InventairesJournalHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public InventairesJournalHandler(Func<AppDbContext> dbFactory) { _dbFactory = dbFactory; }

    public string Methode => "inventaires.journal";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        // An empty or whitespace payload, or JSON that deserializes to null, falls back to page 1
        // at the default page size with no filters.
        var req = (string.IsNullOrWhiteSpace(requete.PayloadJson) ? null
                   : System.Text.Json.JsonSerializer.Deserialize<PeriodeJournalRequest>(requete.PayloadJson, WireJson.Options))
                  ?? new PeriodeJournalRequest(null, null, null, 1, JournalConventions.TaillePageDefaut, null, false);
        // A size of 0 becomes 1 and anything above TaillePageMax is capped; a page of 0 or below
        // becomes 1, so page 3 at size 20 skips 40 rows.
        var taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, req.Page);

        using var db = _dbFactory();
        var q = db.Set<InventairesSet>().AsNoTracking();

        // The registry criteria are applied first, and the date and text filters below are added
        // on top of them.
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("inventaires-journal"),
            req.CriteresJson);
        if (req.Du.HasValue)
        {
            var du = req.Du.Value.ToDateTime(TimeOnly.MinValue);
            q = q.Where(i => i.DateOuverture >= du);
        }
        if (req.Au.HasValue)
        {
            // TimeOnly.MaxValue makes the upper bound take in the whole Au day, up to
            // 23:59:59.9999999.
            var au = req.Au.Value.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(i => i.DateOuverture <= au);
        }
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var t = req.Recherche.Trim();
            // Sessions with no employee never match a text search, even though they are listed as
            // "Admin".
            q = q.Where(i => i.EmployeSet != null &&
                (i.EmployeSet.Nom.Contains(t) || i.EmployeSet.Prenom.Contains(t)));
        }

        // Counted before Skip and Take, so the total covers every match rather than just this
        // page.
        var total = await q.CountAsync(ct);
        var donnees = await q.OrderByDescending(i => i.DateOuverture).Skip((page - 1) * taille).Take(taille)
            .Select(i => new InventaireJournalDto(
                i.Id, i.DateOuverture, i.DateCloture,
                i.EmployeSet != null ? i.EmployeSet.Nom + " " + i.EmployeSet.Prenom : "Admin",
                (decimal?)i.TotalDiff))
            .ToListAsync(ct);
        return MasqueTotaux.Selon(new PageJournal<InventaireJournalDto>(
            donnees, total, page, taille, DateTime.UtcNow), voitTotaux, MasqueTotaux.SansTotaux);
    }
}
