/*
 * Answers the "retours.list" agent method with one page of customer return lines, meaning exit
 * lines with a negative quantity. It reads a period filter from the payload and builds a single
 * no-tracking query. That query is narrowed by advanced criteria, date bounds and free text,
 * counted, then paged newest first. The page is finally mapped to DTOs, using a new context per
 * call.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Historique des retours client (mobile) — lignes de sortie à quantité négative, du plus récent au plus ancien.</summary>
public class RetoursListHandler : IAgentHandler
{
    private readonly Func<AppDbContext> dbFactory;
    public RetoursListHandler(Func<AppDbContext> dbFactory) => this.dbFactory = dbFactory;
    public string Methode => "retours.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // An empty payload, or one that deserializes to null, falls back to a request with no
        // dates.
        var f = (string.IsNullOrWhiteSpace(requete.PayloadJson) ? null : System.Text.Json.JsonSerializer.Deserialize<PeriodeJournalRequest>(requete.PayloadJson, DalvoNo.Portal.Contracts.WireJson.Options))
                ?? new PeriodeJournalRequest(null, null);
        // A size of 0 becomes 1, and anything above TaillePageMax is capped there.
        var taille = Math.Clamp(f.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, f.Page);
        using var db = dbFactory();

        var q = db.Set<LigneSortieSet>().AsNoTracking().Where(l => l.Qte < 0);

        // Critères multi-champs/groupes OU (Retours) appliqués côté serveur (RechercheAvancee).
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("retours"), f.CriteresJson);

        if (f.Du.HasValue) { var d = f.Du.Value.ToDateTime(TimeOnly.MinValue); q = q.Where(l => l.Sortie.CreatedAt >= d); }
        // TimeOnly.MaxValue keeps the whole final day, up to 23:59:59.9999999.
        if (f.Au.HasValue) { var a = f.Au.Value.ToDateTime(TimeOnly.MaxValue); q = q.Where(l => l.Sortie.CreatedAt <= a); }
        if (!string.IsNullOrWhiteSpace(f.Recherche))
        {
            var rech = f.Recherche.Trim();
            // Name and barcode are tested only when an entry line exists; otherwise only the lot
            // can match.
            q = q.Where(l => (l.LigneEntreesSet != null &&
                    (l.LigneEntreesSet.Produit.NomCommercial.Contains(rech) || l.LigneEntreesSet.CodeBarre.Contains(rech)))
                || (l.Lot != null && l.Lot.Contains(rech)));
        }

        // Counted before Skip/Take so the total covers every match, not just this page.
        var total = await q.CountAsync(ct);
        // Page 3 with size 20 skips 40 rows.
        var saut = (page - 1) * taille;
        var l = await q.OrderByDescending(x => x.Sortie.CreatedAt)
            .Skip(saut).Take(taille)
            .Select(l => new
            {
                Id = l.Id, Date = l.Sortie.CreatedAt,
                Produit = l.LigneEntreesSet != null ? l.LigneEntreesSet.Produit.NomCommercial : null,
                CodeBarre = l.LigneEntreesSet != null ? l.LigneEntreesSet.CodeBarre : null,
                Lot = l.Lot, Expiration = l.Expiration, Qte = l.Qte, PrixVente = l.PrixVente,
                Origine = l.Origine,
                CreePar = l.Sortie.CreatedByEmploye != null
                    ? (l.Sortie.CreatedByEmploye.Nom + " " + l.Sortie.CreatedByEmploye.Prenom) : "Admin",
            }).ToListAsync(ct);

        // Runs in memory, where a missing product becomes "N/A" and the expiry loses its time
        // part.
        var items = l.Select(x => new RetourJournalDto(
            x.Id, x.Date, x.Produit ?? "N/A", x.CodeBarre, x.Lot,
            x.Expiration.HasValue ? DateOnly.FromDateTime(x.Expiration.Value) : null,
            x.Qte, x.PrixVente, x.Origine, x.CreePar)).ToList();
        // Echoes the clamped page and size rather than the requested ones.
        return new PageJournal<RetourJournalDto>(items, total, page, taille, DateTime.UtcNow);
    }
}
