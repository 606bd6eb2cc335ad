/*
 * Answers the "ventesManuelles.list" agent request with one page of manually entered sale lines,
 * newest first. It first asks GardePermission whether the requesting employee may see totals. It
 * then reads the period, search text and paging from the JSON payload and builds a filtered
 * no-tracking query. It counts the matches, fetches one projected page and maps it to journal
 * DTOs. Finally, the page goes through MasqueTotaux.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using System.Text.Json;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Consultation lecture seule du journal des ventes SAISIES MANUELLEMENT.
/// Totaux exposés au rôle autorisé uniquement ; masqués sinon.
/// </summary>
public class VentesManuellesListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> _dbFactory;
    public VentesManuellesListHandler(Func<AppDbContext> dbFactory) => _dbFactory = dbFactory;
    public string Methode => "ventesManuelles.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var voitTotaux = await GardePermission.VoitTotauxSortiesAsync(_dbFactory, requete.EmployeId, ct);

        // An empty or blank payload is replaced by the JSON literal "null", which deserializes to
        // null and so falls back to defaults: page 1, default page size, no filters.
        var p = JsonSerializer.Deserialize<PeriodeJournalRequest>(string.IsNullOrWhiteSpace(requete.PayloadJson) ? "null" : requete.PayloadJson, WireJson.Options)
                ?? new PeriodeJournalRequest(null, null, null, 1, JournalConventions.TaillePageDefaut, null, false);
        // Page size is clamped to 1..TaillePageMax and page is floored at 1, so Skip is never
        // negative; page 0 with size 0 becomes page 1, size 1.
        var taillePage = Math.Clamp(p.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, p.Page);

        using var db = _dbFactory();
        var q = db.Set<LigneSortieSet>()
            .AsNoTracking()
            .Where(l => l.SaisieManuelle);
        // Du starts at midnight and Au ends at TimeOnly.MaxValue, so both bounds include their
        // whole day.
        if (p.Du is { } du) { var d = du.ToDateTime(TimeOnly.MinValue); q = q.Where(l => l.Sortie.Date >= d); }
        if (p.Au is { } au) { var a = au.ToDateTime(TimeOnly.MaxValue); q = q.Where(l => l.Sortie.Date <= a); }
        if (!string.IsNullOrWhiteSpace(p.Recherche))
        {
            var s = p.Recherche.Trim();
            // Each navigation is null-checked before use; a line matches if its product name,
            // barcode, lot or employee name contains the trimmed text.
            q = q.Where(l => (l.LigneEntreesSet != null &&
                               (l.LigneEntreesSet.Produit.NomCommercial.Contains(s) ||
                                l.LigneEntreesSet.CodeBarre.Contains(s)))
                          || (l.Lot != null && l.Lot.Contains(s))
                          || (l.Sortie.EmployeSet != null &&
                              (l.Sortie.EmployeSet.Nom.Contains(s) ||
                               l.Sortie.EmployeSet.Prenom.Contains(s))));
        }
        // Counted before paging, so total covers every matching line, not just this page.
        var total = await q.CountAsync(ct);
        var items = await q
            .OrderByDescending(l => l.Sortie.Date).ThenByDescending(l => l.Id)
            .Skip((page - 1) * taillePage).Take(taillePage)
            .Select(l => new
            {
                l.Id,
                l.Sortie.Date,
                Canal = l.Sortie is SortieVenteChifaSet ? "Vente CHIFA"
                      : l.Sortie is SortieVenteLibreSet ? "Vente libre"
                      : l.Sortie is Preparation ? "Préparation"
                      : "Autre",
                Client = l.Sortie is SortieVenteSetBase && ((SortieVenteSetBase)l.Sortie).ClientSet != null
                      ? ((SortieVenteSetBase)l.Sortie).ClientSet.Nom + " " + ((SortieVenteSetBase)l.Sortie).ClientSet.Prenom : null,
                Employe = l.Sortie.EmployeSet != null
                      ? l.Sortie.EmployeSet.Nom + " " + l.Sortie.EmployeSet.Prenom : "Admin",
                Produit = l.LigneEntreesSet != null
                      ? l.LigneEntreesSet.Produit.NomCommercial : null,
                CodeBarre = l.LigneEntreesSet != null
                      ? l.LigneEntreesSet.CodeBarre : null,
                l.Lot,
                l.Qte,
                l.PrixVente,
                l.TotalVente,
            }).ToListAsync(ct);

        var pageDto = new PageJournal<VenteManuelleJournalDto>(
            items.Select(x => new VenteManuelleJournalDto(
                x.Id, x.Date, x.Canal, x.Client, x.Employe,
                string.IsNullOrWhiteSpace(x.Produit) ? "—" : x.Produit!,
                x.CodeBarre, x.Lot, x.Qte, x.PrixVente, x.TotalVente)).ToList(),
            total, page, taillePage, DateTime.UtcNow);

        return MasqueTotaux.Selon(pageDto, voitTotaux, MasqueTotaux.SansTotaux);
    }
}
