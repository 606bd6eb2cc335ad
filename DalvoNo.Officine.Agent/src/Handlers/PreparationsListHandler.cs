/*
 * Answers agent requests with one page of the preparations journal, newest first, filtered by
 * advanced criteria, an optional date range and a name search over patient and employee. The JSON
 * payload gives the filter, and an empty payload uses default values. One untracked query is
 * counted, then paged and projected into journal DTOs. The employee's right to see totals is
 * checked first, and MasqueTotaux then uses it on the finished page.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Journal paginé des préparations.
/// </summary>
public class PreparationsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public PreparationsListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "preparations.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var peutMontants = await GardePermission.VoitTotauxSortiesAsync(_dbFactory, requete.EmployeId, ct);
        var f = (string.IsNullOrWhiteSpace(requete.PayloadJson) ? null : JsonSerializer.Deserialize<PeriodeJournalRequest>(requete.PayloadJson, WireJson.Options))
             ?? new PeriodeJournalRequest();
        // Keeps the page size between 1 and TaillePageMax, so a size of 0 becomes 1. A page number
        // below 1 becomes 1.
        var taille = Math.Clamp(f.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, f.Page);

        using var db = _dbFactory();

        IQueryable<Preparation> q = db.Set<Preparation>().AsNoTracking();

        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("preparations"), f.CriteresJson);

        if (f.Du is { } du)
        {
            // Du starts at midnight, and Au ends at TimeOnly.MaxValue, so both days are fully
            // included.
            var d = du.ToDateTime(TimeOnly.MinValue);
            q = q.Where(p => p.Date >= d);
        }
        if (f.Au is { } au)
        {
            var a = au.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(p => p.Date <= a);
        }
        if (!string.IsNullOrWhiteSpace(f.Recherche))
        {
            var r = f.Recherche.Trim();
            q = q.Where(p => (p.ClientSet != null && (p.ClientSet.Nom.Contains(r) || p.ClientSet.Prenom.Contains(r)))
                          || (p.EmployeSet != null && (p.EmployeSet.Nom.Contains(r) || p.EmployeSet.Prenom.Contains(r))));
        }

        // The count runs before Skip and Take, so total covers every matching row, not just this
        // page.
        var total = await q.CountAsync(ct);
        // With page 3 and size 20, the first 40 rows are skipped.
        var lignes = await q.OrderByDescending(p => p.Date)
            .Skip((page - 1) * taille).Take(taille)
            .Select(p => new
            {
                p.Id,
                p.Date,
                Patient = p.ClientSet != null ? p.ClientSet.Nom + " " + p.ClientSet.Prenom : null,
                Employe = p.EmployeSet != null ? p.EmployeSet.Nom + " " + p.EmployeSet.Prenom : "Admin",
                p.Expiration,
                p.FormeGaleniqueFinale,
                p.TotalNet,
                p.CodeBarre,
                p.EstEncaissee
            })
            .ToListAsync(ct);

        var entites = lignes
            .Select(x => new PreparationJournalDto(
                x.Id, x.Date, x.Patient, x.Employe,
                x.Expiration == default ? null : DateOnly.FromDateTime(x.Expiration),
                x.FormeGaleniqueFinale.ToString(), x.TotalNet, x.CodeBarre, x.EstEncaissee))
            .ToList();

        return MasqueTotaux.Selon(new PageJournal<PreparationJournalDto>(entites, total, page, taille, DateTime.UtcNow),
            peutMontants, MasqueTotaux.SansTotaux);
    }
}
