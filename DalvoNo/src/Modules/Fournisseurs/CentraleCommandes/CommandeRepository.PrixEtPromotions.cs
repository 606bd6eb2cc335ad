/*
 * Reads purchase prices, supplier details and current wholesaler promotions for products, using
 * no-tracking queries. Each method opens its own context from _dbContextFactory and disposes it
 * when it returns. The bulk methods drop duplicate ids and query in batches of 1000, then merge
 * the per-product results into one dictionary. The latest entry line for a product is the one with
 * the highest Id. A promotion counts as current when DateFin is null or not earlier than today's
 * local date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CommandeRepository : Repository<CommandeSet, Guid>
{
    /// <summary>
    /// Maps each product to the rounded PrixVente of its highest-Id entry line among lines with a
    /// positive PrixVente; products with no such line are left out of the dictionary.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> GetPrixMoyensAchatAsync(
        IReadOnlyCollection<Guid> produitIds,
        CancellationToken ct = default)
    {
        var resultat = new Dictionary<Guid, decimal>();

        // Null or empty input returns an empty dictionary without opening a context.
        if (produitIds == null || produitIds.Count == 0)
            return resultat;

        using var dbContext = _dbContextFactory();

        // EF Core 8 supporte l'opérateur Contains() avec un tableau de valeurs
        // Pour éviter des requêtes trop longues, on peut traiter par lots de 1000 ids
        foreach (var lot in produitIds.Distinct().Chunk(1000))
        {
            var lotList = lot.ToList(); // Contains() accepte List<T> ou IEnumerable<T>
            var lignes = await dbContext.Set<LigneEntreeSet>()
                .AsNoTracking()
                .Where(le => lotList.Contains(le.ProduitId) && le.PrixVente > 0)
                .Select(le => new { le.ProduitId, le.Id, le.PrixVente })
                .ToListAsync(ct);

            foreach (var groupe in lignes.GroupBy(r => r.ProduitId))
            {
                var derniere = groupe.OrderByDescending(r => r.Id).First();
                // Math.Round defaults to banker's rounding, so 2.345 becomes 2.34 and 2.355
                // becomes 2.36.
                resultat[groupe.Key] = Math.Round(derniere.PrixVente, 2);
            }
        }

        return resultat;
    }

    /// <summary>
    /// Uses the highest-Id entry line for the product whatever its price, and takes no cancellation
    /// token.
    /// </summary>
    public async Task<(Guid? FournisseurId, string NomFournisseur, decimal PrixAchat)> GetProduitSupplierInfoAsync(
        Guid produitId)
    {
        using var dbContext = _dbContextFactory();
        var lastEntry = await dbContext.Set<LigneEntreeSet>()
            .AsNoTracking()
            .Include(le => le.Entree).ThenInclude(bl => (bl as EntreeFournisseurSet)!.Fournisseur)
            .Where(le => le.ProduitId == produitId)
            .OrderByDescending(le => le.Id)
            .FirstOrDefaultAsync();

        // A product with no entry line yields (null, "", 0).
        if (lastEntry == null)
            return (null, string.Empty, 0);

        // If the entry is not a supplier entry, the id is null and the name is empty, but the
        // price is still returned.
        var bonLivraison = lastEntry.Entree as EntreeFournisseurSet;
        return (
            bonLivraison?.FournisseurId,
            bonLivraison?.Fournisseur?.Nom ?? string.Empty,
            Math.Round(lastEntry.PrixAchatTtc, 2)
        );
    }

    /// <summary>
    /// Récupère TOUTES les promotions valides pour un fournisseur — une seule requête groupée
    /// au niveau grossiste. Remplace N appels à GetActivePromotionsForProductAsync.
    /// </summary>
    public async Task<Dictionary<Guid, List<PromotionGrossisteSet>>> GetActivePromotionsByProduitsForFournisseurAsync(
        Guid fournisseurId,
        CancellationToken ct = default)
    {
        // Guid.Empty returns an empty dictionary without querying.
        if (fournisseurId == Guid.Empty)
            return new Dictionary<Guid, List<PromotionGrossisteSet>>();

        using var dbContext = _dbContextFactory();
        // Comparing against local midnight keeps promotions whose DateFin falls at any time today.
        var aujourdhui = DateTime.Now.Date;

        var promotions = await dbContext.Set<PromotionGrossisteSet>()
            .AsNoTracking()
            .Where(p => p.FournisseurId == fournisseurId
                     && (p.DateFin == null || p.DateFin >= aujourdhui))
            .ToListAsync(ct);

        // Lists are keyed by ProduitId and are not sorted.
        return promotions.GroupBy(p => p.ProduitId).ToDictionary(g => g.Key, g => g.ToList());
    }

    public async Task<List<PromotionGrossisteSet>> GetActivePromotionsForProductAsync(
        Guid produitId,
        CancellationToken ct = default)
    {
        using var dbContext = _dbContextFactory();
        var aujourdhui = DateTime.Now.Date;

        // Sorted by DateFin ascending.
        return await dbContext.Set<PromotionGrossisteSet>()
            .AsNoTracking()
            .Where(p => p.ProduitId == produitId
                     && (p.DateFin == null || p.DateFin >= aujourdhui))
            .OrderBy(p => p.DateFin)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Récupère TOUTES les promotions valides (tout fournisseur confondu) pour une liste
    /// de produits — une seule requête, pas de N+1.
    /// </summary>
    public async Task<Dictionary<Guid, List<PromotionGrossisteSet>>> GetActivePromotionsByProduitsAsync(
        IReadOnlyCollection<Guid> produitIds,
        CancellationToken ct = default)
    {
        var resultat = new Dictionary<Guid, List<PromotionGrossisteSet>>();

        if (produitIds == null || produitIds.Count == 0)
            return resultat;

        using var dbContext = _dbContextFactory();

        foreach (var lot in produitIds.Distinct().Chunk(1000))
        {
            var lotList = lot.ToList();
            // This query loads every promotion for the batch, and the date filter then runs in
            // memory on the loaded rows.
            var promotions = await dbContext.Set<PromotionGrossisteSet>()
                .AsNoTracking()
                .Where(p => lotList.Contains(p.ProduitId))
                .ToListAsync(ct);

            // The date is taken again for each batch.
            var aujourdhui = DateTime.Now.Date;
            var filtrees = promotions.Where(p => p.DateFin == null || p.DateFin >= aujourdhui);

            foreach (var groupe in filtrees.GroupBy(p => p.ProduitId))
            {
                // Appends to the existing list when the product already has an entry; otherwise
                // starts a new list from the group.
                if (resultat.ContainsKey(groupe.Key))
                    resultat[groupe.Key].AddRange(groupe);
                else
                    resultat[groupe.Key] = [.. groupe];
            }
        }

        return resultat;
    }
}
