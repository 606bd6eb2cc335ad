/*
 * Answers the "achats.list" agent request with one page of supplier entries and credit notes,
 * newest first. The payload becomes a filter request, and advanced criteria, category, date range
 * and text search narrow a single query. That query is counted, then paged and projected into
 * journal rows whose category comes from the entity type and the financial-discount flag. The
 * employee's permission to see entry totals, checked first, is handed with the finished page to
 * MasqueTotaux.Selon.
 */
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Officine.Agent.Handlers;

public class AchatsListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public AchatsListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "achats.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The permission is read before any query so its result can decide the masking at the very
        // end.
        var voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);
        // A blank payload is swapped for the JSON literal null, which deserializes to null and
        // falls back to a default request, so an empty payload still yields a valid listing.
        var g = System.Text.Json.JsonSerializer.Deserialize<AchatsListRequest>(
                    string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                ?? new AchatsListRequest();
        // The page size is clamped to 1..TaillePageMax and the page is floored at 1, so page 0
        // with size 0 becomes page 1 with size 1: Skip 0, Take 1.
        var taille = Math.Clamp(g.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, g.Page);

        using var db = _dbFactory();

        // « Achats » = entrées fournisseur + avoirs + remises.
        IQueryable<EntreeSet> q = db.Set<EntreeSet>().AsNoTracking()
            .Where(e => e is EntreeFournisseurSet || e is EntreeAvoirSet);

        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("achats"), g.CriteresJson);

        q = g.Categorie switch
        {
            CategorieAchat.Avoir   => q.Where(e => e is EntreeAvoirSet),
            CategorieAchat.Remise  => q.Where(e => e is EntreeFournisseurSet
                                                   && ((EntreeFournisseurSet)e).IsRemiseFinanciere),
            CategorieAchat.Entree  => q.Where(e => e is EntreeFournisseurSet
                                                   && !((EntreeFournisseurSet)e).IsRemiseFinanciere),
            _                      => q,
        };
        if (g.Du is { } du)
        {
            // Starting at midnight and ending at TimeOnly.MaxValue makes both date bounds cover
            // their whole day.
            var d = du.ToDateTime(TimeOnly.MinValue);
            q = q.Where(e => e.DateEntree >= d);
        }
        if (g.Au is { } au)
        {
            var a = au.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(e => e.DateEntree <= a);
        }
        if (!string.IsNullOrWhiteSpace(g.Recherche))
        {
            var r = g.Recherche.Trim();
            // The search text is trimmed once and matched against the number or supplier name of
            // whichever subtype the entry is.
            q = q.Where(e => (e is EntreeAvoirSet
                              && (((EntreeAvoirSet)e).Numero.Contains(r)
                               || ((EntreeAvoirSet)e).Fournisseur.Nom.Contains(r)))
                          || (e is EntreeFournisseurSet
                              && (((EntreeFournisseurSet)e).Numero.Contains(r)
                               || ((EntreeFournisseurSet)e).Fournisseur.Nom.Contains(r))));
        }

        // Counting before ordering and paging gives the total of all filtered rows, not just this
        // page.
        var total = await q.CountAsync(ct);

        // For example, page 3 with size 20 skips 40 rows; entries with no employee show "Admin".
        var items = await q.OrderByDescending(e => e.DateEntree)
            .Skip((page - 1) * taille).Take(taille)
            .Select(e => new
            {
                e.Id,
                e.DateEntree,
                Employe = e.EmployeSet != null
                    ? e.EmployeSet.Nom + " " + e.EmployeSet.Prenom
                    : (string?)"Admin",
                e.TotalHt,
                e.TotalTtc,
                TotalRemise = e.IsRemiseGlobal ? e.TotalRemiseGlobal : e.TotalRemise,
                e.TotalNet,
                Numero = e is EntreeAvoirSet ? ((EntreeAvoirSet)e).Numero : ((EntreeFournisseurSet)e).Numero,
                Fournisseur = e is EntreeAvoirSet ? ((EntreeAvoirSet)e).Fournisseur.Nom
                                                  : ((EntreeFournisseurSet)e).Fournisseur.Nom,
                EstAvoir = e is EntreeAvoirSet,
                EstRemise = e is EntreeFournisseurSet && ((EntreeFournisseurSet)e).IsRemiseFinanciere,
            })
            .ToListAsync(ct);

        // Credit notes take precedence; a supplier entry is Remise only when flagged as a
        // financial discount, otherwise Entree.
        var lignes = items.Select(x => new AchatJournalDto(
            x.Id,
            x.DateEntree,
            x.EstAvoir ? CategorieAchat.Avoir
                : x.EstRemise ? CategorieAchat.Remise
                : CategorieAchat.Entree,
            x.Numero,
            x.Fournisseur,
            x.Employe,
            x.TotalHt,
            x.TotalTtc,
            x.TotalRemise,
            x.TotalNet)).ToList();

        return MasqueTotaux.Selon(
            new PageJournal<AchatJournalDto>(
                lignes, total, page, taille, DateTime.UtcNow),
            voitTotaux,
            MasqueTotaux.SansTotaux);
    }
}
