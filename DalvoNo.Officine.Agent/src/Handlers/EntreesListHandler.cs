/*
 * Serves the agent method entrees.list with one page of supplier entries, excluding financial
 * remittances. The payload becomes a request, or a default first page when it is blank, and paging
 * is bounded. A query is then built from advanced criteria, a date range and free text. Rows are
 * counted before paging, projected, flagged for overdue and claims, and passed through the totals
 * mask chosen by the employee's permission.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Stock;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Lecture paginée du journal des entrées fournisseur (<see cref="EntreeFournisseurSet"/>),
/// hors remises financières.
/// </summary>
public class EntreesListHandler : IAgentHandler
{
    private Func<AppDbContext> _dbFactory;

    public EntreesListHandler (Func<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }
#region IAgentHandler Implementation
    public string Methode => "entrees.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        bool voitTotaux = await GardePermission.VoitTotauxEntreesAsync(_dbFactory, requete.EmployeId, ct);

        EntreesListRequest demande = (string.IsNullOrWhiteSpace(requete.PayloadJson) ? null : System.Text.Json.JsonSerializer.Deserialize<EntreesListRequest>(requete.PayloadJson, WireJson.Options))
            ?? new EntreesListRequest(null, null, null, 1, JournalConventions.TaillePageDefaut, null);
        // Size is kept between 1 and TaillePageMax, so a requested size of 0 becomes 1, and the
        // page is at least 1.
        int taille = Math.Clamp(demande.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, demande.Page);

        // Line-level claims are read first as a set of entry ids through the repository, before
        // this context opens, and are merged with the header claim when the DTOs are built.
        HashSet<int> idsReclamationLigne = await new EntreeFournisseurRepository(() => _dbFactory()).GetEntryIdsWithLigneReclamationAsync();
        using AppDbContext db = _dbFactory();
        IQueryable<EntreeFournisseurSet> q = db.Set<EntreeFournisseurSet>().AsNoTracking().Where(e => !e.IsRemiseFinanciere);
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("entrees"), demande.CriteresJson);
        if (demande.Du is { } du)
        {
            // Du starts at midnight and Au ends at the last tick of its day, so both bounds
            // include the whole calendar day.
            DateTime debut = du.ToDateTime(TimeOnly.MinValue);
            q = q.Where(e => e.DateEntree >= debut);
        }
        if (demande.Au is { } au)
        {
            DateTime fin = au.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(e => e.DateEntree <= fin);
        }
        if (!string.IsNullOrWhiteSpace(demande.Recherche))
        {
            string texte = demande.Recherche.Trim();
            q = q.Where(e => (e.Numero != null && e.Numero.Contains(texte))
                          || (e.Fournisseur != null && e.Fournisseur.Nom.Contains(texte)));
        }

        // The total counts every matching row before paging; with page 3 and size 20, rows 41 to
        // 60 are taken, newest DateEntree first.
        int total = await q.CountAsync(ct);
        DateTime maintenant = DateTime.Now;
        var entreeProjection = await q.OrderByDescending(e => e.DateEntree)
            .Skip((page - 1) * taille).Take(taille)
                .Select(e => new
                {
                    e.Id,
                    e.DateEntree,
                    e.TypeEntree,
                    e.Numero,
                    Fournisseur = e.Fournisseur != null ? e.Fournisseur.Nom : null,
                    e.TotalNet,
                    e.TotalNetFacture,
                    e.Echeance,
                    NbLignes = e.LigneEntrees.Count,
                    ReclamationEntete = !string.IsNullOrEmpty(e.Reclamation),
                    e.DateCloture
                })
            .ToListAsync(ct);
        // An entry is overdue when Echeance is before local now; the permission flag and
        // SansTotaux go to MasqueTotaux.Selon, so what is returned depends on whether the employee
        // may see totals.
        object resultat = MasqueTotaux.Selon(new PageJournal<EntreeJournalDto>(
                entreeProjection.Select(x => new EntreeJournalDto(
                    x.Id, x.DateEntree, x.TypeEntree.ToString(), x.Numero, x.Fournisseur,
                    x.TotalNet, x.TotalNetFacture, x.Echeance,
                    x.Echeance.HasValue && x.Echeance.Value < maintenant, x.NbLignes,
                    x.ReclamationEntete || idsReclamationLigne.Contains(x.Id), false, x.DateCloture)).ToList(),
            total, page, taille, DateTime.UtcNow), voitTotaux, MasqueTotaux.SansTotaux);
        return resultat;
    }
#endregion
}
