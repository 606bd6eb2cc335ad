/*
 * Serves the agent method that lists sales, both counter and chifa, as a paged journal read
 * without tracking. The payload is parsed into filters, which are applied in turn to one query
 * over the sale base set: advanced criteria, date bounds, channel and free text. That query is
 * counted, then sorted newest first and paged into a flat projection. When lines are requested,
 * only this page's lines are loaded and also passed to DCI interaction detection. The finished
 * page goes through MasqueTotaux.Selon with the permission flag read at the start.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Officine.Agent.Recherche;
using DalvoNo.Officine.Agent.Services;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Journal des ventes (lecture seule) — miroir <c>/ventes/journal</c> Blazor. <c>ventes.list</c>.</summary>
/// <remarks>
/// Recherche avancée : tous les <c>SortieSet</c> (comptoir + chifa), triés par date décroissante ;
/// les montants caisse (versement, TPE) sont lus selon le sous-type de la vente.
/// </remarks>
public class VentesListHandler(Func<AppDbContext> dbFactory) : IAgentHandler
{
    public string Methode => "ventes.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        var voitTotaux = await GardePermission.VoitTotauxSortiesAsync(dbFactory, requete.EmployeId, ct);
        // An empty or missing payload is not deserialized and falls back to defaults: page 1,
        // 50 rows, no lines. Malformed JSON throws instead of falling back.
        var req = (string.IsNullOrWhiteSpace(requete.PayloadJson) ? null : System.Text.Json.JsonSerializer.Deserialize<VentesListRequest>(requete.PayloadJson, WireJson.Options))
                  ?? new VentesListRequest(null, null, null, null, 1, JournalConventions.TaillePageDefaut, null, false);
        // A size of 0 or less becomes 1, a size above TaillePageMax is cut down to it, and a page
        // below 1 becomes 1.
        var taille = Math.Clamp(req.TaillePage, 1, JournalConventions.TaillePageMax);
        var page = Math.Max(1, req.Page);

        using var db = dbFactory();
        var q = db.Set<SortieVenteSetBase>().AsNoTracking();
        q = RechercheAvancee.Appliquer(q, RechercheRegistry.Definitions("ventes"), req.CriteresJson);
        // Du starts at midnight and Au runs to TimeOnly.MaxValue, so both bounds cover whole days.
        if (req.Du is { } du)
        {
            var debut = du.ToDateTime(TimeOnly.MinValue);
            q = q.Where(s => s.Date >= debut);
        }
        if (req.Au is { } au)
        {
            var fin = au.ToDateTime(TimeOnly.MaxValue);
            q = q.Where(s => s.Date <= fin);
        }
        // A null Canal, or any other value, keeps both kinds of sale.
        if (req.Canal == CanalVente.Comptoir)
            q = q.Where(s => s is SortieVenteLibreSet);
        else if (req.Canal == CanalVente.Chifa)
            q = q.Where(s => s is SortieVenteChifaSet);
        if (!string.IsNullOrWhiteSpace(req.Recherche))
        {
            var r = req.Recherche.Trim();
            // The trimmed text is matched against the client's name, first name and NSS, the
            // employee's name and first name, and the chifa invoice number. A null client,
            // employee or NSS simply does not match.
            q = q.Where(s =>
                (s.ClientSet != null && (s.ClientSet.Nom.Contains(r)
                    || s.ClientSet.Prenom.Contains(r)
                    || (s.ClientSet.NSS != null && s.ClientSet.NSS.Contains(r))))
                || (s.EmployeSet != null && (s.EmployeSet.Nom.Contains(r) || s.EmployeSet.Prenom.Contains(r)))
                || (s is SortieVenteChifaSet && ((SortieVenteChifaSet)s).NumeroFacture.Contains(r)));
        }
        // The count is taken after every filter but before paging, so it is the full match count
        // for the pager.
        var total = await q.CountAsync(ct);
        // With page 3 and taille 50, Skip passes over 100 rows and Take keeps rows 101 to 150. A
        // sale that is neither chifa nor libre reports 0 for Versement and MontantTPE. EstInstance
        // requires an unsettled instance, and EstRejetee holds when the sale or any of its chifa
        // lines is rejected.
        var entetes = await q.OrderByDescending(s => s.Date)
            .Skip((page - 1) * taille).Take(taille)
            .Select(s => new
            {
                s.Id,
                EstChifa = s is SortieVenteChifaSet,
                s.Date,
                NumeroFacture = s is SortieVenteChifaSet ? ((SortieVenteChifaSet)s).NumeroFacture : null,
                Client = s.ClientSet == null ? null : s.ClientSet.Nom + " " + s.ClientSet.Prenom,
                Employe = s.EmployeSet == null ? null : s.EmployeSet.Nom + " " + s.EmployeSet.Prenom,
                s.TotalNet,
                Versement = s is SortieVenteChifaSet ? ((SortieVenteChifaSet)s).Versement : (s is SortieVenteLibreSet ? ((SortieVenteLibreSet)s).Versement : 0),
                MontantTPE = s is SortieVenteChifaSet ? ((SortieVenteChifaSet)s).MontantTPE : (s is SortieVenteLibreSet ? ((SortieVenteLibreSet)s).MontantTPE : 0),
                NbLignes = s.LigneSortieSets.Count,
                EstInstance = s is SortieVenteChifaSet && ((SortieVenteChifaSet)s).IsInstance && !((SortieVenteChifaSet)s).IsInstanceReglee,
                EstRejetee = (s is SortieVenteChifaSet && ((SortieVenteChifaSet)s).IsRejected)
                    || s.LigneSortieSets.OfType<LigneSortieChifaSet>().Any(l => l.IsRejected),
            }).ToListAsync(ct);

        // Null means the lines were not loaded, which the item mapping checks.
        var lignesParVente = (Dictionary<int, List<VenteLigneDto>>?)null;
        // Interactions DCI par vente présente (config officine, purement informatives) — miroir de
        // l'onglet « Interactions » du journal Blazor. Vide si avecLignes=false.
        IReadOnlyDictionary<int, IReadOnlyList<InteractionVenteDto>> interactionsParVente = new Dictionary<int, IReadOnlyList<InteractionVenteDto>>();
        // No line query runs if lines were not requested or the page is empty.
        if (req.AvecLignes && entetes.Count > 0)
        {
            var ids = entetes.Select(x => x.Id).ToList();
            // Only the lines of this page's sales are fetched, with their entry lines and
            // products. They are ordered by Id, so each sale keeps that order after grouping.
            var lignes = await db.Set<LigneSortieSet>().AsNoTracking()
                   .Include(l => l.LigneEntreesSet!).ThenInclude(le => le.Produit)
                   .Where(l => ids.Contains(l.SortieId))
                   .OrderBy(l => l.Id).ToListAsync(ct);
            // Interaction detection receives the grouped entities, not the DTOs.
            var parVente = lignes.GroupBy(l => l.SortieId).ToDictionary(g => g.Key, g => g.ToList());
            lignesParVente = parVente.ToDictionary(kv => kv.Key, kv => kv.Value.Select(JournauxVentes.VersLigneDto).ToList());
            interactionsParVente = await InteractionsDciJournal.DetecterAsync(db, parVente, ct);
        }

        var items = entetes.Select(x =>
        {
            // A sale with no fetched lines gets an empty list.
            var aff = lignesParVente != null && lignesParVente.TryGetValue(x.Id, out var ls) ? ls : [];
            // With AvecLignes false, both lines and interactions are null. With it true, a sale
            // with no detected interactions gets an empty array.
            return new VenteJournalDto(
                x.Id,
                x.EstChifa ? CanalVente.Chifa : CanalVente.Comptoir,
                x.Date,
                string.IsNullOrWhiteSpace(x.NumeroFacture) ? null : x.NumeroFacture,
                string.IsNullOrWhiteSpace(x.Client) ? null : x.Client.Trim(),
                string.IsNullOrWhiteSpace(x.Employe) ? null : x.Employe.Trim(),
                x.TotalNet,
                x.Versement,
                x.MontantTPE,
                x.NbLignes,
                x.EstInstance,
                x.EstRejetee,
                req.AvecLignes ? aff : null,
                req.AvecLignes ? (interactionsParVente.GetValueOrDefault(x.Id) ?? System.Array.Empty<InteractionVenteDto>()) : null);
        }).ToList();

        var pageDto = new PageJournal<VenteJournalDto>(items, total, page, taille, DateTime.UtcNow);
        // Totaux des ventes (TotalNet / Versement / TPE) : masqués sans la permission — miroir des
        // totaux du journal des ventes (même gabarit que caisse.solde / stock.surface).
        return MasqueTotaux.Selon(pageDto, voitTotaux, MasqueTotaux.SansTotaux);
    }
}
