/*
 * Serves the "ordonnancier.list" agent method by returning one page of psychotropic sales straight
 * from the database. The JSON payload is read into a period request, and page number and size are
 * bounded. The query is narrowed by advanced criteria, an optional date range and an optional name
 * search. It is then counted, paged newest first and projected. Each row becomes a DTO with a
 * status label.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using static DalvoNo.Portal.Contracts.WireJson;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Journal d'ordonnancier (psychotropes) en direct depuis <see cref="SortieVenteSetBase"/> :
/// seules les ventes avec psychotrope (flag <c>ContainsPsychotrope</c>). Numéro d'ordre = plus petit
/// <see cref="LigneSortieSet.NumeroOrdreOrdonnancier"/> positif des lignes de la vente (0 sinon).</summary>
public class OrdonnancierListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public OrdonnancierListHandler(Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public string Methode => "ordonnancier.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty or blank payload is deserialized from "null" so it yields null, which falls
        // back to a request for page 1 at the default page size with no filters.
        var f = JsonSerializer.Deserialize<PeriodeJournalRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, Options)
                ?? new PeriodeJournalRequest(null, null, null, 1, JournalConventions.TaillePageDefaut, null, false);

        // Size 0 becomes 1 and any size above the maximum becomes the maximum; a page of 0 or less
        // becomes 1.
        var taille = Math.Clamp(f.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, f.Page);

        // The context is created for this call only and disposed when the method returns.
        using var db = _dbFactory();

        var q = db.Set<SortieVenteSetBase>().AsNoTracking()
            .Where(s => s.ContainsPsychotrope);

        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("ordonnancier"), f.CriteresJson);
        if (f.Du is { } du)
        {
            // The start date is taken from midnight and the end date up to the last tick of its
            // day, so both bounds include whole days.
            var debut = du.ToDateTime(TimeOnly.MinValue);
            q = q.Where(s => s.Date >= debut);
        }
        if (f.Au is { } au)
        {
            var fin = au.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(s => s.Date <= fin);
        }
        if (!string.IsNullOrWhiteSpace(f.Recherche))
        {
            var r = f.Recherche.Trim();
            // A row matches when the text appears in the client's or the employee's last or first
            // name.
            q = q.Where(s => (s.ClientSet != null && (s.ClientSet.Nom.Contains(r) || s.ClientSet.Prenom.Contains(r)))
                          || (s.EmployeSet != null && (s.EmployeSet.Nom.Contains(r) || s.EmployeSet.Prenom.Contains(r))));
        }

        // The total is counted after all filters but before paging, so it covers every matching
        // sale.
        var total = await q.CountAsync(ct);
        // With page 3 and size 20, the first 40 sales are skipped.
        var lst = await q.OrderByDescending(s => s.Date)
                   .Skip((page - 1) * taille).Take(taille)
                   .Select(s => new
                   {
                       s.Id,
                       s.Date,
                       Patient = s.ClientSet != null ? s.ClientSet.Nom + " " + s.ClientSet.Prenom : null,
                       Employe = s.EmployeSet != null
                           ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom
                           : (string?)"Admin",
                       s.IsAnnuleOrdonnancier,
                       s.ListePsychotropeType,
                       s.HasPiecesJustificatives,
                       NumeroOrdre = s.LigneSortieSets
                           .Where(l => l.NumeroOrdreOrdonnancier > 0)
                           .Min(l => (int?)l.NumeroOrdreOrdonnancier) ?? 0
                   })
                   .ToListAsync(ct);

        return new PageJournal<OrdonnancierJournalDto>(
            lst.Select(x => new OrdonnancierJournalDto(
                x.Id, x.NumeroOrdre, x.Date, x.Patient, x.Employe,
                x.IsAnnuleOrdonnancier
                    ? "Annulé"
                    : x.ListePsychotropeType == ListePsychotrope.ListeI
                        ? "Psychotrope L1"
                        : (x.ListePsychotropeType == ListePsychotrope.ListeII ? "Psychotrope L2" : "Psychotrope"),
                x.HasPiecesJustificatives)).ToList(),
            total, page, taille, DateTime.UtcNow);
    }
}
