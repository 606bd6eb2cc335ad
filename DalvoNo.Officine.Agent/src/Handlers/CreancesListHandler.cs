/*
 * Lists supplier receivables from receipt lines that have a due date, grouped by supplier and due
 * date, with a due/upcoming filter, a name search and paging. After a permission check, the
 * optional criteria and filters narrow one query, which is counted and then paged.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Officine.Agent.Recherche;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Journal des créances fournisseurs. Agrège les lignes de réception
/// (<c>EntreeFournisseurSet</c>) ayant une échéance, par fournisseur et par
/// échéance, avec filtre (toutes / échues / à venir), recherche sur le nom
/// du fournisseur et pagination.
/// </summary>
public class CreancesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;

    public CreancesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "creances.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty or blank payload is parsed as "null", giving the defaults: all receivables,
        // page 1, default page size.
        var req = System.Text.Json.JsonSerializer.Deserialize<CreancesListRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
            ?? new CreancesListRequest(FiltreCreances.Tous, null, 1, JournalConventions.TaillePageDefaut, null);

        // A requested size of 0 becomes 1; a page of -3 becomes 1.
        var taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, req.Page);
        // Read once so the filters and the overdue flag use the same date.
        var aujourdhui = DateTime.Today;

        await GardePermission.ExigerAsync(_dbFactory, requete.EmployeId, "Creances", "Read", ct);
        using var db = _dbFactory();
        var requet = db.Set<EntreeFournisseurSet>().AsNoTracking()
            .Where(e => e.Echeance.HasValue);
        requet = RechercheAvancee.Appliquer(requet, RechercheRegistry.Definitions("creances"), req.CriteresJson);
        // Overdue means strictly before today; upcoming includes today.
        if (req.Filtre == FiltreCreances.Echues)
            requet = requet.Where(e => e.Echeance!.Value < aujourdhui);
        else if (req.Filtre == FiltreCreances.AVenir)
            requet = requet.Where(e => e.Echeance!.Value >= aujourdhui);
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var r = req.Recherche.Trim();
            requet = requet.Where(e => e.Fournisseur != null && e.Fournisseur.Nom.Contains(r));
        }

        // The due date is part of the key, so one supplier with two due dates gives two rows.
        var groupes = requet
            .GroupBy(e => new { e.FournisseurId, FourNom = e.Fournisseur!.Nom, Echeance = e.Echeance })
            .Select(g => new
            {
                g.Key.FournisseurId, g.Key.FourNom, g.Key.Echeance,
                Montant = g.Sum(e => e.TotalNetFacture),
                Nb = g.Count(),
            });

        // Counts groups, not lines, before paging.
        var total = await groupes.CountAsync(ct);
        var items = await groupes
            .OrderBy(x => x.Echeance)
            .ThenBy(x => x.FourNom)
            .Skip((page - 1) * taille)
            .Take(taille)
            .ToListAsync(ct);

        var res = new PageJournal<CreanceJournalDto>(
            items.Select(x => new CreanceJournalDto(
                x.FournisseurId, x.FourNom, x.Echeance!.Value, x.Montant, x.Nb,
                x.Echeance.Value.Date < aujourdhui)).ToList(),
            total, page, taille, DateTime.UtcNow);
        return res;
    }
}
