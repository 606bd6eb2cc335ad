/*
 * Serves the "echangesEnvoyes.list" agent method by returning one page of exchanges sent to
 * partner pharmacies, newest first. The request payload is read into a period request, then
 * advanced criteria, the date bounds and a text search narrow one no-tracking query. That query
 * supplies the total count and the page of headers. A second query loads the lines of those
 * headers only when they are asked for. The permission found at the start decides at the end
 * whether totals stay visible.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Journal paginé des échanges ENVOYÉS aux pharmacies partenaires, avec
/// filtrage par période, critères avancés et recherche texte. Les totaux ne
/// sont visibles que si l'employé y est autorisé. READ-ONLY, déterministe.
/// </summary>
public class EchangesEnvoyesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public EchangesEnvoyesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;
    public string Methode => "echangesEnvoyes.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The permission is resolved up front but only used at the end, when the totals are
        // masked.
        bool montreTous = await GardePermission.VoitTotauxSortiesAsync(_dbFactory, requete.EmployeId, ct);

        // A blank payload becomes the JSON literal "null", which deserializes to null. The
        // fallback is then page 1 at the default page size, with no lines.
        var req = JsonSerializer.Deserialize<PeriodeJournalRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                  ?? new PeriodeJournalRequest(null, null, null, 1, JournalConventions.TaillePageDefaut, null, false);
        // Page size is clamped to 1..TaillePageMax and page is floored at 1. For example,
        // TaillePage 0 and Page -2 become size 1 and page 1.
        int taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, req.Page);

        using var db = _dbFactory();

        IQueryable<SortieEchangeEnvoyeSet> q = db.Set<SortieEchangeEnvoyeSet>().AsNoTracking();
        q = RechercheAvancee.Appliquer(q,
                RechercheRegistry.Definitions("echanges-envoyes"), req.CriteresJson);

        if (req.Du is DateOnly du)
        {
            var debut = du.ToDateTime(TimeOnly.MinValue);
            q = q.Where(s => s.Date >= debut);
        }

        if (req.Au is DateOnly au)
        {
            // TimeOnly.MaxValue makes the end date inclusive through the last tick of that day.
            var fin = au.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(s => s.Date <= fin);
        }

        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            // A match on the trimmed text in the partner name, or in the employee's last or first
            // name, is enough.
            var r = req.Recherche.Trim();
            q = q.Where(s => (s.PharmaciePartenaireSet != null && s.PharmaciePartenaireSet.Nom.Contains(r))
                          || (s.EmployeSet != null && (s.EmployeSet.Nom.Contains(r) || s.EmployeSet.Prenom.Contains(r))));
        }

        // The count is taken before Skip/Take, so it covers every filtered row, not just this
        // page.
        int total = await q.CountAsync(ct);

        // Page déterministe triée DATE DESC.
        var entetes = await q.OrderByDescending(s => s.Date)
            .Skip((page - 1) * taille).Take(taille)
            .Select(s => new
            {
                s.Id, s.Date,
                Partenaire = s.PharmaciePartenaireSet != null ? s.PharmaciePartenaireSet.Nom : null,
                Employe = s.EmployeSet != null ? (s.EmployeSet.Nom + " " + s.EmployeSet.Prenom) : "Admin",
                s.TotalSortie, NbLignes = s.LigneSortieSets.Count
            })
            .ToListAsync(ct);

        // Lignes uniquement si demandé, triées par Id.
        Dictionary<int, List<VenteLigneDto>>? parEchange = null;
        // Skipping the query on an empty page avoids a Contains over an empty id list.
        if (req.AvecLignes && entetes.Count > 0)
        {
            var ids = entetes.Select(x => x.Id).ToList();
            var lignes = await db.Set<LigneSortieSet>().AsNoTracking()
                .Include(l => l.LigneEntreesSet).ThenInclude(le => le.Produit)
                .Where(l => ids.Contains(l.SortieId))
                .OrderBy(l => l.Id)
                .ToListAsync(ct);
            parEchange = lignes.GroupBy(l => l.SortieId)
                .ToDictionary(g => g.Key, g => g.Select(JournauxVentes.VersLigneDto).ToList());
        }

        var pageDto = new PageJournal<EchangeEnvoyeJournalDto>(
            entetes.Select(x => new EchangeEnvoyeJournalDto(
                x.Id, x.Date, x.Partenaire, x.Employe, x.TotalSortie, x.NbLignes,
                req.AvecLignes ? (parEchange?.GetValueOrDefault(x.Id) ?? new List<VenteLigneDto>()) : null)).ToList(),
            total, page, taille, DateTime.UtcNow);

        return MasqueTotaux.Selon(pageDto, montreTous, MasqueTotaux.SansTotaux);
    }
}
