using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Portal.Contracts.Mobile;
using System.Linq.Expressions;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>Requêtes partagées par l'endpoint des retours de vente mobile.</summary>
internal static class RetoursVente
{
    /// <summary>Lots éligibles (sortis) filtrés, mappés en
    /// <see cref="LotRetourDto"/>.</summary>
    public static async Task<List<LotRetourDto>> LotsAsync(
        AppDbContext db,
        Expression<Func<LigneEntreeSet, bool>> filtre,
        CancellationToken ct) => (await db.Set<LigneEntreeSet>()
            .AsNoTracking()
            .Where(filtre)
            .Where(l => l.LigneSortieSets.Any())
            .Select(l => new
            {
                l.Id, l.CodeBarre, l.Produit.NomCommercial, l.Lot, l.Expiration,
                l.PrixVente, l.PrixVrac,
                NbU = l.Produit is SPMedicament ? ((SPMedicament)l.Produit).NbrUnitesParConditionnement :
                      l.Produit is ParapharmacieSet ? ((ParapharmacieSet)l.Produit).NbrUnitesParConditionnement : 0,
                l.QteSortie
            })
            .ToListAsync(ct))
            .Select(l => new LotRetourDto(
                l.Id, l.CodeBarre, l.NomCommercial, l.Lot,
                l.Expiration is { } ex ? ex : null,
                l.PrixVente, l.PrixVrac, l.NbU, l.QteSortie))
            .ToList();
}
