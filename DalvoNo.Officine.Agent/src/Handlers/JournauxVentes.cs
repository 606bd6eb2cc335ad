/*
 * Loads the lines of a set of sales with their product, groups them by sale and maps each line to
 * the mobile DTO, adding rejection details only for rejected chifa lines.
 */
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Mobile;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Projection des lignes de vente, regroupées par vente.
/// </summary>
internal static class JournauxVentes
{
    public static async Task<Dictionary<int, List<VenteLigneDto>>> LignesParVenteAsync(
        AppDbContext db, IReadOnlyCollection<int> ventes, CancellationToken ct)
    {
        // An empty id list returns an empty map without querying; sales that have no lines are
        // also absent from the result.
        if (ventes.Count == 0)
            return new Dictionary<int, List<VenteLigneDto>>();

        // Lines are sorted by Id before grouping, so each sale's list keeps that order.
        return (await db.Set<LigneSortieSet>().AsNoTracking()
                .Include(l => l.LigneEntreesSet)
                    .ThenInclude(le => le.Produit)
                .Where(l => ventes.Contains(l.SortieId))
                .OrderBy(l => l.Id)
                .ToListAsync(ct))
            .GroupBy(l => l.SortieId)
            .ToDictionary(g => g.Key,
                g => g.Select(VersLigneDto).ToList());
    }

    public static VenteLigneDto VersLigneDto(LigneSortieSet l)
    {
        // Le rejet est un concept chifa : seules les lignes chifa de type
        // Sortie peuvent en porter un.
        var rejet = l is LigneSortieChifaSet lc && lc.IsRejected
            ? new RejetLigneDto(
                lc.QteRejetee,
                lc.MtRejete,
                lc.MotifRejet,
                lc.IsRejectionFixed,
                lc.QteRendue,
                lc.QteAPayer,
                lc.MtAEncaisserSuiteRejet)
            : null;
        // A missing entry line or product gives the name N/A, and Expiration keeps only its date
        // part.
        return new VenteLigneDto(
            l.Id,
            l.LigneEntreesSet?.Produit?.NomCommercial ?? "N/A",
            l.LigneEntreesSet?.CodeBarre,
            l.Lot,
            l.Expiration is { } e ? DateOnly.FromDateTime(e) : null,
            l.Qte,
            l.PrixVente,
            0m,
            l.TotalVente,
            rejet);
    }
}
