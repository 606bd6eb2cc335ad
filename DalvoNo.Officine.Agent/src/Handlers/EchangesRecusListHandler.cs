/*
 * Answers the agent method "echangesRecus.list" with one page of received exchange entries, newest
 * first, narrowed by advanced criteria, an optional date range and a free-text match on partner or
 * employee name. The employee's permission to see totals is read first, then a single no-tracking
 * query is counted for the total and projected for the page. When lines are requested, a second
 * query loads them for every entry on the page at once and groups them by entry id. The finished
 * page passes through MasqueTotaux.Selon with that permission flag.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Recherche paginée des entrées d'échange reçues d'autres
/// pharmacies, avec leurs lignes pour l'aperçu en modale.
/// </summary>
public class EchangesRecusListHandler(Func<AppDbContext> dbFactory) : IAgentHandler
{
    public string Methode => "echangesRecus.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var voirTotaux = await GardePermission.VoitTotauxEntreesAsync(dbFactory, requete.EmployeId, ct);

        // A blank payload is deserialized as "null", which yields null and falls back to a request
        // with both dates null.
        var req = JsonSerializer.Deserialize<PeriodeJournalRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                  ?? new PeriodeJournalRequest(null, null);
        // Size is clamped to 1..TaillePageMax and the page floored at 1, so page 3 with size 20
        // skips 40 rows.
        int taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, req.Page);

        using var ctx = dbFactory();

        IQueryable<EntreesEchangeRecuSet> q = ctx.Set<EntreesEchangeRecuSet>().AsNoTracking();
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("echanges-recus"), req.CriteresJson);
        if (req.Du is { } du)
        {
            // Du starts at midnight and Au ends at TimeOnly.MaxValue, so both boundary days are
            // included whole.
            var du0 = du.ToDateTime(TimeOnly.MinValue);
            q = q.Where(e => e.DateEntree >= du0);
        }
        if (req.Au is { } au)
        {
            var au1 = au.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(e => e.DateEntree <= au1);
        }
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var s = req.Recherche.Trim();
            q = q.Where(e =>
                (e.PharmaciePartenaireSet != null && e.PharmaciePartenaireSet.Nom.Contains(s)) ||
                (e.EmployeSet != null && (e.EmployeSet.Nom.Contains(s) || e.EmployeSet.Prenom.Contains(s))));
        }

        // Counting before Skip/Take gives the total of all matches, not just this page.
        int total = await q.CountAsync(ct);

        var entrees = await q
            .OrderByDescending(e => e.DateEntree)
            .Skip((page - 1) * taille).Take(taille)
            .Select(e => new
            {
                e.Id,
                e.DateEntree,
                Partenaire = e.PharmaciePartenaireSet != null ? e.PharmaciePartenaireSet.Nom : null,
                Employe = e.EmployeSet != null ? e.EmployeSet.Nom + " " + e.EmployeSet.Prenom : "Admin",
                e.TotalNet,
                NbLignes = e.LigneEntrees.Count
            })
            .ToListAsync(ct);

        // Lignes : une seule requête pour tous les échanges de la page (évite N+1).
        // Joint le produit (le mobile affiche le libellé).
        Dictionary<int, List<EntreeLigneDto>>? parEchange = null;
        if (req.AvecLignes && entrees.Count > 0)
        {
            var ids = entrees.Select(x => x.Id).ToList();
            var lignes = await ctx.Set<LigneEntreeSet>().AsNoTracking().Include(le => le.Produit)
                .Where(le => ids.Contains(le.EntreeId))
                .OrderBy(le => le.Id)
                .ToListAsync(ct);
            parEchange = lignes.GroupBy(le => le.EntreeId)
                               .ToDictionary(g => g.Key, g => g.Select(JournauxEntrees.VersLigneDto).ToList());
        }

        var items = entrees.Select(x => new EchangeRecuJournalDto(
            x.Id, x.DateEntree, x.Partenaire, x.Employe, x.TotalNet, x.NbLignes,
            req.AvecLignes ? parEchange?.GetValueOrDefault(x.Id) ?? [] : null)).ToList();

        var page_ = new PageJournal<EchangeRecuJournalDto>(items, total, page, taille, DateTime.UtcNow);
        return MasqueTotaux.Selon(page_, voirTotaux, MasqueTotaux.SansTotaux);
    }
}
