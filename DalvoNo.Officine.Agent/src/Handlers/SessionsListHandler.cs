/*
 * Answers the "sessionsCaisse.list" agent request with one page of cash-register sessions. It
 * reads a period request from the payload, or uses defaults, and narrows the sessions by advanced
 * criteria, opening-date range and free text. It counts the filtered set, then pages it
 * newest-first into journal rows. Each call opens its own context and runs two queries on it: the
 * count and the page.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Sessions de caisse (journal /sessions). Tri <c>DateOuverture DESC</c>. « En cours » = DateCloture absente. Recherche textuelle
/// sur le poste/caissier ; critères avancés (type sessions). Caissier = EmployéSet→Nom+Prénom.</summary>
public class SessionsListHandler(Func<AppDbContext> dbFactory) : IAgentHandler
{
    public string Methode => "sessionsCaisse.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A blank payload skips deserialization, and a JSON literal null also falls back to a
        // default request.
        var d = (string.IsNullOrWhiteSpace(requete.PayloadJson)
                    ? null
                    : System.Text.Json.JsonSerializer.Deserialize<PeriodeJournalRequest>(requete.PayloadJson, WireJson.Options))
                ?? new PeriodeJournalRequest();
        // The page size is held between 1 and TaillePageMax, so 0 or a negative size becomes 1. A
        // page below 1 becomes page 1.
        int taille = Math.Clamp(d.TaillePage, 1, JournalConventions.TaillePageMax);
        int page   = Math.Max(1, d.Page);

        using var ctx = dbFactory();
        IQueryable<SessionSet> q = ctx.Set<SessionSet>().AsNoTracking();
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("sessions"), d.CriteresJson);
        if (d.Du is { } du)
        {
            var duDate = du.ToDateTime(TimeOnly.MinValue);
            q = q.Where(s => s.DateOuverture >= duDate);
        }
        if (d.Au is { } au)
        {
            // Using TimeOnly.MaxValue makes the Au bound cover the whole last day, up to
            // 23:59:59.9999999, instead of stopping at midnight.
            var auDate = au.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(s => s.DateOuverture <= auDate);
        }
        if (!string.IsNullOrWhiteSpace(d.Recherche))
        {
            var txt = d.Recherche.Trim();
            q = q.Where(s => (s.PosteSet != null && s.PosteSet.NomCaisse.Contains(txt))
                          || (s.EmployeSet != null && (s.EmployeSet.Nom.Contains(txt) || s.EmployeSet.Prenom.Contains(txt))));
        }

        // The total is counted before Skip/Take, so it counts every matching session and not just
        // this page.
        int total = await q.CountAsync(ct);
        // For example, page 3 with a size of 20 skips 40 rows. The closing amount and difference
        // are returned as null while DateCloture is null, that is, while the session is still
        // open.
        List<SessionJournalDto> lignes = await q
            .OrderByDescending(s => s.DateOuverture)
            .Skip((page - 1) * taille)
            .Take(taille)
            .Select(s => new SessionJournalDto(
                s.Id,
                s.PosteSet == null ? null : s.PosteSet.NomCaisse,
                s.EmployeSet == null ? null : s.EmployeSet.Nom + " " + s.EmployeSet.Prenom,
                s.DateOuverture,
                s.DateCloture,
                s.FondCaisse,
                s.MontantTheorique,
                s.DateCloture != null ? s.MontantCloture : null,
                s.DateCloture != null ? s.MontantDifference : null,
                s.Observations))
            .ToListAsync(ct);

        return new PageJournal<SessionJournalDto>(lignes, total, page, taille, DateTime.UtcNow);
    }
}
