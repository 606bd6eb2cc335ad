/*
 * Serves the "regularisations.list" agent method: it parses a period-journal request from the
 * payload, narrows administrative stock entries by advanced criteria, entry-date range and a text
 * search, and returns one page ordered by latest entry date with the full match count and each
 * entry's line count. The totals-visibility flag, read first, goes to MasqueTotaux.Selon along
 * with the page.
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
/// Journal Regularisations : entrées de stock administratives (motif,
/// lignes, employé) sur une période. On s'appuie sur <see cref="EntreeRegularisationSet"/>
/// puis on suit les navigations héritées de l'entrée de base : <c>EmployeSet</c> et
/// <c>LigneEntrees</c>. Aucun calcul de stock ici : affichage pur. Les totaux sont
/// masqués si l'employé n'a pas le droit de les voir.
/// </summary>
public class RegularisationsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public RegularisationsListHandler(Func<AppDbContext> dbFactory) { _dbFactory = dbFactory; }

    public string Methode => "regularisations.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        // A missing or blank payload, or JSON that deserializes to null, falls back to page 1 at
        // the default size with no filters.
        var req = (string.IsNullOrWhiteSpace(requete.PayloadJson) ? null
                  : System.Text.Json.JsonSerializer.Deserialize<PeriodeJournalRequest>(requete.PayloadJson, WireJson.Options))
                  ?? new PeriodeJournalRequest(null, null, null, 1, JournalConventions.TaillePageDefaut, null, false);
        // Size is clamped to 1..TaillePageMax and the page is raised to at least 1, so page 2 at
        // size 50 skips 50 rows.
        var taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, req.Page);

        using var db = _dbFactory();
        var q = db.Set<EntreeRegularisationSet>().AsNoTracking();

        // The registry criteria run first, and the date and text filters below are added on top of
        // them.
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("regularisations"),
            req.CriteresJson);
        if (req.Du.HasValue)
        {
            var du = req.Du.Value.ToDateTime(TimeOnly.MinValue);
            q = q.Where(e => e.DateEntree >= du);
        }
        if (req.Au.HasValue)
        {
            // Using TimeOnly.MaxValue keeps every entry made at any time during the Au day.
            var au = req.Au.Value.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(e => e.DateEntree <= au);
        }
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var t = req.Recherche.Trim();
            // An entry without an employee can still match a search through its Motif.
            q = q.Where(e => e.Motif.Contains(t) ||
                             (e.EmployeSet != null && (e.EmployeSet.Nom.Contains(t) || e.EmployeSet.Prenom.Contains(t))));
        }

        // Counted before paging, so the total reflects all matches and not only the returned page.
        var total = await q.CountAsync(ct);
        // The LigneEntrees count is projected inside the query, so lines are counted without being
        // loaded.
        var donnees = await q.OrderByDescending(e => e.DateEntree).Skip((page - 1) * taille).Take(taille)
            .Select(e => new RegularisationJournalDto(
                e.Id, e.DateEntree,
                // Employé null → "Admin".
                e.EmployeSet != null ? e.EmployeSet.Nom + " " + e.EmployeSet.Prenom : "Admin",
                e.Motif,
                (decimal?)e.TotalNet,
                e.LigneEntrees.Count))
            .ToListAsync(ct);
        return MasqueTotaux.Selon(new PageJournal<RegularisationJournalDto>(
            donnees, total, page, taille, DateTime.UtcNow), voitTotaux, MasqueTotaux.SansTotaux);
    }
}
