/*
 * Answers the "peremption.list" agent request with one page of stock lots that have a positive
 * quantity and an entry expiration on or before today plus the officine's proximity threshold. It
 * reads the payload, bounds the paging values and reads the threshold. It then builds a
 * no-tracking query, narrows it by advanced criteria and optional text search, counts it, and
 * fetches one page ordered by expiration. Rows map to DTOs that flag lots already past their date,
 * and nothing is written.
 */
using System.Linq;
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
/// Inventaire des lots dans la limite de peremption — pharmacien hors-ligne : quels lots ecouler
/// en priorite. Lecture seule : on ne detruit jamais un lot du simple passage de sa date.
/// <para>
/// Le seuil "proche" vient du Parametre de l'officine (<c>SeuilProchePeremptionJours</c>), avec le
/// defaut 90 j. Les lots deja expires restent dans l'inventaire et sont signales.
/// </para>
/// </summary>
public class PeremptionListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public PeremptionListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;

    public string Methode => "peremption.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // A payload that deserializes to null falls back to page 1 with the default page size.
        SimpleJournalRequest req = JsonSerializer.Deserialize<SimpleJournalRequest>(requete.PayloadJson ?? "", WireJson.Options)
            ?? new SimpleJournalRequest(null, 1, JournalConventions.TaillePageDefaut, null);
        // For example, a page size of 0 becomes 1, and a page of -3 becomes 1.
        int taillePage = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, req.Page);

        using AppDbContext db = _dbFactory();

        // Seuil de proximite de l'officine, 90 jours par defaut.
        int limiteProximite = await db.Set<ParametreSet>().AsNoTracking()
            .Select(p => p.SeuilProchePeremptionJours).FirstOrDefaultAsync(ct);
        // FirstOrDefaultAsync yields 0 when no parameter row exists, so a missing, zero or
        // negative threshold all become 90 days.
        if (limiteProximite <= 0) limiteProximite = 90;
        DateTime limite = DateTime.Today.AddDays(limiteProximite);
        DateTime aujourdhui = DateTime.Today;

        // The filter has only an upper bound, so lots already expired stay in the list.
        IQueryable<StockSet> q = db.Set<StockSet>()
            .AsNoTracking()
            .Where(s => s.Qte > 0
                     && s.LigneEntreeSet.Expiration != null
                     && s.LigneEntreeSet.Expiration <= limite);
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("peremption"), req.CriteresJson);
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            string rech = req.Recherche.Trim();
            q = q.Where(s => s.LigneEntreeSet.Produit.NomCommercial.Contains(rech)
                          || s.LigneEntreeSet.CodeBarre.Contains(rech)
                          || s.LigneEntreeSet.Lot.Contains(rech));
        }
        // The count runs before paging, so the total covers every matching lot, not just this
        // page.
        int total = await q.CountAsync(ct);

        // Les plus urgents d'abord.
        var dtos = await q
            .OrderBy(s => s.LigneEntreeSet.Expiration)
            .Skip((page - 1) * taillePage).Take(taillePage)
            .Select(s => new
            {
                s.Id,
                Produit = s.LigneEntreeSet.Produit.NomCommercial,
                s.LigneEntreeSet.CodeBarre,
                s.LigneEntreeSet.Lot,
                s.LigneEntreeSet.Expiration,
                Depot = s.DepotSet != null ? s.DepotSet.Designation : null,
                s.Qte,
                s.LigneEntreeSet.PrixVente,
                Valeur = s.Qte * s.LigneEntreeSet.Net
            }).ToListAsync(ct);

        // The expired flag uses a strict comparison, so a lot expiring today is listed but not
        // marked expired.
        return new PageJournal<LotPeremptionDto>(
            dtos.Select(x => new LotPeremptionDto(
                x.Id,
                x.Produit ?? "N/A",
                x.CodeBarre,
                x.Lot,
                x.Expiration.HasValue ? DateOnly.FromDateTime(x.Expiration.Value) : null,
                x.Depot,
                x.Qte,
                x.PrixVente,
                x.Valeur,
                x.Expiration.HasValue && x.Expiration.Value < aujourdhui)).ToList(),
            total, page, taillePage, DateTime.UtcNow);
    }
}
