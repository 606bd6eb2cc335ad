/*
 * Serves the mobile app's product catalogue and depot choices from the local database. The product
 * list sits in static fields shared by all callers. A one-slot semaphore guards those fields, so
 * only one caller at a time checks freshness or reloads. Depots are queried on every call and are
 * never cached.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Depots;
using DalvoNo.Modules.Produits;
using DalvoNo.Modules.Stock.EntreesFournisseurs.Import;
using DalvoNo.Portal.Contracts.Mobile;

namespace DalvoNo.Officine.Agent.Handlers;

/// <summary>
/// Catalogue léger de l'app mobile : lu en direct de la base locale du PC, mis en cache deux minutes.
/// </summary>
internal static class CatalogueImport
{
    private static readonly SemaphoreSlim Verrou = new(1, 1);
    private static List<ProduitLite>? _produits;
    private static DateTime _lu;
    private static readonly TimeSpan Fraicheur = TimeSpan.FromMinutes(2);

    public static async Task<List<ProduitLite>> ProduitsAsync(Func<AppDbContext> dbFactory, bool frais = false)
    {
        await Verrou.WaitAsync();
        try
        {
            // The list is reloaded when the caller forces it, on first use, or once more than two
            // minutes have passed since the last read. Otherwise the same list object is handed to
            // every caller.
            if (frais || _produits is null || DateTime.UtcNow - _lu > Fraicheur)
            {
                _produits = await new ProduitsRepository(() => dbFactory()).GetProduitLitesAsync();
                _lu = DateTime.UtcNow;
            }
            return _produits;
        }
        finally
        {
            Verrou.Release();
        }
    }

    /// <summary>Dépôts actifs (principal d'abord) et dépôt par défaut.</summary>
    public static async Task<(List<DepotImportDto> Depots, int DepotParDefautId)> DepotsAsync(Func<AppDbContext> dbFactory, CancellationToken ct)
    {
        using var db = dbFactory();
        var depots = await db.Set<DepotSet>().AsNoTracking()
            .Where(d => d.Actif).OrderByDescending(d => d.IsPrincipale).ThenBy(d => d.Designation)
            .Select(d => new DepotImportDto(d.Id, d.Designation, d.IsPrincipale))
            .ToListAsync(ct);
        // The default depot is chosen in this order: the cached principal id if it is among the
        // active depots, then the first depot flagged principal, then the first in sort order. If
        // no depot is active, the cached principal id is returned alongside an empty list.
        var defaut = depots.Any(d => d.Id == DepotsCache.PrincipalId)
            ? DepotsCache.PrincipalId
            : (depots.FirstOrDefault(d => d.Principal)?.Id ?? depots.FirstOrDefault()?.Id ?? DepotsCache.PrincipalId);
        return (depots, defaut);
    }
}
