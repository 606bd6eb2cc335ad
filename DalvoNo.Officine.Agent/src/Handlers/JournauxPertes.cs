/*
 * Builds one page of the loss journal (stock exits outside sales) for an agent request. It reads
 * the caller's totals permission, parses the period and paging filter from the payload, then
 * narrows the entity set by advanced criteria, date range and free text. It counts, pages newest
 * first, and hands the page to MasqueTotaux with that permission.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Journaux des pertes (sorties hors vente).</summary>
internal static class JournauxPertes
{
    public static async Task<object> ListerAsync<T>(Func<AppDbContext> dbFactory, AgentRequest requete, string ressource, CancellationToken ct)
        where T : SortieSet<LigneSortieSet>
    {
        var voitTotaux = await GardePermission.VoitTotauxSortiesAsync(dbFactory, requete.EmployeId, ct);
        // A blank payload is parsed as "null", which yields null, so a default request is used.
        var f = System.Text.Json.JsonSerializer.Deserialize<PeriodeJournalRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                ?? new PeriodeJournalRequest();
        // For example, TaillePage 0 becomes 1 and Page -3 becomes 1.
        int taille = Math.Clamp(f.TaillePage, 1, JournalConventions.TaillePageMax), page = Math.Max(1, f.Page);

        using var db = dbFactory();
        IQueryable<T> q = db.Set<T>().AsNoTracking();
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions(ressource), f.CriteresJson);
        if (f.Du is { } du) { var d = du.ToDateTime(TimeOnly.MinValue); q = q.Where(s => s.Date >= d); }
        // TimeOnly.MaxValue makes the end date include its whole day.
        if (f.Au is { } au) { var a = au.ToDateTime(TimeOnly.MaxValue); q = q.Where(s => s.Date <= a); }
        if (!string.IsNullOrWhiteSpace(f.Recherche))
        {
            var r = f.Recherche.Trim();
            // && binds tighter than ||, so a row matches on the observation or on the employee's
            // last or first name.
            q = q.Where(s => s.Observation != null && s.Observation.Contains(r)
                             || (s.EmployeSet != null && (s.EmployeSet.Nom.Contains(r) || s.EmployeSet.Prenom.Contains(r))));
        }

        // The total is counted on the full filtered set, before Skip and Take.
        int total = await q.CountAsync(ct);
        var lignesPage = await q.OrderByDescending(s => s.Date).Skip((page - 1) * taille).Take(taille)
            .Select(s => new PerteJournalDto(s.Id, s.Date,
                s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : "Admin",
                s.TotalSortie, s.Observation, s.LigneSortieSets.Count))
            .ToListAsync(ct);
        var pageDto = new PageJournal<PerteJournalDto>(lignesPage, total, page, taille, DateTime.UtcNow);
        return MasqueTotaux.Selon(pageDto, voitTotaux, MasqueTotaux.SansTotaux);
    }
}
