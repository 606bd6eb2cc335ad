/*
 * Handles the agent method "transferts.list". It reads a paging and filter payload and builds a
 * no-tracking query over inter-depot transfers. The query is narrowed by registry-mapped criteria,
 * by date bounds and by a text match on depot designations or employee name. It then counts the
 * matches and returns one page, newest first. Each call opens its own context from the factory and
 * disposes it at the end.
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
/// Liste paginée des transferts inter-dépôts (en-têtes, sans lignes) pour le journal
/// Gestion commerciale → Transferts de l'app mobile. Lecture seule — filtres :
/// date du / au / recherche (dépôt source/destination, vendeur).
/// </summary>
public class TransfertsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public TransfertsListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "transferts.list";

    public async Task<object?> ExecuterAsync(DalvoNo.Portal.Contracts.Agent.AgentRequest requete, CancellationToken ct)
    {
        // A blank payload is parsed as JSON "null". That null, like any null result, falls back to
        // page 1 with the default page size and no filters.
        var filtre = JsonSerializer.Deserialize<PeriodeJournalRequest>(
                         string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                     ?? new PeriodeJournalRequest(null, null, null, 1, JournalConventions.TaillePageDefaut, null, false);
        // Page size is clamped to 1..TaillePageMax, so 0 becomes 1; a page number below 1 becomes
        // 1.
        var taille     = Math.Clamp(filtre.TaillePage, 1, JournalConventions.TaillePageMax);
        var pageCourante = Math.Max(1, filtre.Page);

        using var db = _dbFactory();
        IQueryable<DalvoNo.Models.TransfertInterdepotSet> requeteDb = db.Set<DalvoNo.Models.TransfertInterdepotSet>().AsNoTracking();

        // Critères du serveur (mapping depuis le registre).
        requeteDb = RechercheAvancee.Appliquer(requeteDb, RechercheRegistry.Definitions("transferts"), filtre.CriteresJson);

        // The lower bound starts at midnight and the upper bound ends at the day's last tick, so
        // both boundary days are fully included.
        if (filtre.Du is { } du) { var d = du.ToDateTime(TimeOnly.MinValue); requeteDb = requeteDb.Where(t => t.Date >= d); }
        if (filtre.Au is { } au) { var a = au.ToDateTime(TimeOnly.MaxValue); requeteDb = requeteDb.Where(t => t.Date <= a); }
        if (!string.IsNullOrWhiteSpace(filtre.Recherche))
        {
            var motif = filtre.Recherche.Trim();
            requeteDb = requeteDb.Where(t =>
                (t.DepotSource != null && t.DepotSource.Designation.Contains(motif))
                || (t.DepotDestination != null && t.DepotDestination.Designation.Contains(motif))
                || (t.EmployeSet != null && (t.EmployeSet.Nom!.Contains(motif) || t.EmployeSet.Prenom!.Contains(motif))));
        }

        // The count runs before ordering and paging, so the total covers every match and not just
        // this page.
        var total = await requeteDb.CountAsync(ct);
        // With page 3 and size 20, Skip passes over 40 rows and Take returns rows 41–60.
        var lignes = await requeteDb
            .OrderByDescending(t => t.Date)
            .Skip((pageCourante - 1) * taille).Take(taille)
            .Select(t => new TransfertJournalDto(
                t.Id,
                t.Date,
                t.DepotSource != null ? t.DepotSource.Designation : null,
                t.DepotDestination != null ? t.DepotDestination.Designation : null,
                t.EmployeSet != null ? t.EmployeSet.Nom + " " + t.EmployeSet.Prenom : "Admin",
                t.Lignes.Count,
                t.Observations,
                t.IsAnnule))
            .ToListAsync(ct);

        // The result carries the effective page and size, not the requested values, stamped with
        // the current UTC time.
        return new PageJournal<TransfertJournalDto>(lignes, total, pageCourante, taille, DateTime.UtcNow);
    }
}
