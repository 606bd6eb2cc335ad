/*
 * Serves the "rejets.list" agent request. It reads an optional JSON payload of paging and filter
 * options and selects invoiced sales whose header or at least one line is flagged rejected. It
 * then narrows that set by advanced-search criteria, correction status, date range and free text,
 * and counts and pages the results, newest first. Each row becomes a journal item with a status
 * label and, if asked, its lines, and the page goes through the totals mask according to the
 * employee's permission.
 */
namespace DalvoNo.Officine.Agent.Handlers;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Portal.Contracts;
using DalvoNo.Portal.Contracts.Agent;
using DalvoNo.Portal.Contracts.Mobile;
using DalvoNo.Models;

/// <summary>
/// Journal des rejets : sorties corrigées ou non dont l'en-tête (IsRejected) ou au moins une ligne est rejetée.
/// Attention : IsRejected sur l'en-tête (toute la facture), pas IsRejectionAccept.
/// </summary>
public class RejetsListHandler(Func<AppDbContext> dbFactory) : IAgentHandler
{
    public string Methode => "rejets.list";

    public async Task<object?> ExecuterAsync(AgentRequest requete, CancellationToken ct)
    {
        // The employee's right to see totals is read first and only applied at the end, when the
        // finished page is masked.
        bool voitTotaux = await GardePermission.VoitTotauxSortiesAsync(dbFactory, requete.EmployeId, ct);

        // An empty or whitespace payload, or JSON that deserializes to null, falls back to a
        // default request.
        var demande = (string.IsNullOrWhiteSpace(requete.PayloadJson)
                          ? null
                          : JsonSerializer.Deserialize<RejetsListRequest>(requete.PayloadJson, WireJson.Options))
                      ?? new RejetsListRequest();
        // For example, page 0 with size 20 becomes page 1 and skips 0 rows, and page 3 skips 40.
        int taillePage = Math.Clamp(demande.TaillePage, 1, JournalConventions.TaillePageMax);
        int page = Math.Max(1, demande.Page);

        using var db = dbFactory();
        // Only sales with a non-empty invoice number are kept, and instances only once settled.
        var query = db.Set<SortieVenteChifaSet>().AsNoTracking()
            .Where(s =>
                s.NumeroFacture != null && s.NumeroFacture != "" &&
                (!s.IsInstance || s.IsInstanceReglee) &&
                (s.IsRejected || s.LigneSortieSets.OfType<LigneSortieChifaSet>().Any(l => l.IsRejected)));

        // Filtre par critères issus de la recherche avancée : s'ajoute aux filtres de la demande.
        query = DalvoNo.Officine.Agent.Recherche.RechercheAvancee.Appliquer(
            query, DalvoNo.Officine.Agent.Recherche.RechercheRegistry.Definitions("rejets"),
            demande.CriteresJson);

        if (!demande.InclureCorriges)
            query = query.Where(s => !s.IsRejectionFixed);
        // Du starts at midnight and Au ends at TimeOnly.MaxValue, so both boundary days are
        // included whole.
        if (demande.Du is { } du) { var d0 = du.ToDateTime(TimeOnly.MinValue); query = query.Where(s => s.Date >= d0); }
        if (demande.Au is { } au) { var d1 = au.ToDateTime(TimeOnly.MaxValue); query = query.Where(s => s.Date <= d1); }
        if (!string.IsNullOrWhiteSpace(demande.Recherche))
        {
            var q = demande.Recherche.Trim();
            query = query.Where(s =>
                s.NumeroFacture.Contains(q)
                || (s.ClientSet != null && (s.ClientSet.Nom.Contains(q)
                    || s.ClientSet.Prenom.Contains(q)
                    || (s.ClientSet.NSS != null && s.ClientSet.NSS.Contains(q))))
                || (s.EmployeSet != null && (s.EmployeSet.Nom.Contains(q) || s.EmployeSet.Prenom.Contains(q))));
        }

        // The total is counted before Skip/Take, so it covers every match and not just this page.
        int total = await query.CountAsync(ct);
        // The nullable cast lets the sum of an empty set of rejected lines become 0 instead of
        // failing.
        var lignes = await query
            .OrderByDescending(s => s.Date)
            .Skip((page - 1) * taillePage)
            .Take(taillePage)
            .Select(s => new
            {
                s.Id,
                s.Date,
                s.NumeroFacture,
                Client = s.ClientSet != null ? s.ClientSet.Nom + " " + s.ClientSet.Prenom : null,
                Nss = s.ClientSet != null ? s.ClientSet.NSS : null,
                Employe = s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : null,
                s.IsRejected,
                s.IsRejectionFixed,
                NbRejet = s.LigneSortieSets.OfType<LigneSortieChifaSet>().Count(l => l.IsRejected),
                Montant = s.LigneSortieSets.OfType<LigneSortieChifaSet>().Where(l => l.IsRejected)
                    .Sum(l => (decimal?)l.MtRejete) ?? 0,
                AnyLigneRejet = s.LigneSortieSets.OfType<LigneSortieChifaSet>().Any(l => l.IsRejected),
                s.TotalNet,
                s.TotalTrAssure,
            })
            .ToListAsync(ct);

        // Lines are loaded in one call for the ids on this page only. A list stays null when lines
        // were not requested, but becomes empty when an id has no lines.
        Dictionary<int, List<VenteLigneDto>>? lignesParVente = demande.AvecLignes
            ? await JournauxVentes.LignesParVenteAsync(db, [.. lignes.Select(x => x.Id)], ct)
            : null;

        // The label checks in order: corrected, then a header rejection, then any rejected line.
        var items = lignes.Select(x => new RejetJournalDto(
            x.Id, x.Date, x.NumeroFacture, x.Client, x.Nss, x.Employe,
            x.IsRejectionFixed ? "Corrigé"
                : x.IsRejected ? "Rejet total"
                : x.AnyLigneRejet ? "Rejet partiel"
                : "Aucun rejet",
            x.IsRejectionFixed, x.NbRejet, x.Montant, x.TotalNet, x.TotalTrAssure,
            lignesParVente != null ? lignesParVente.GetValueOrDefault(x.Id) ?? [] : null)).ToList();

        return MasqueTotaux.Selon(new PageJournal<RejetJournalDto>(items, total, page, taillePage, DateTime.UtcNow),
            voitTotaux, MasqueTotaux.SansTotaux);
    }
}
