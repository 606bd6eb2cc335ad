/*
 * Reads stock lots for one depot and turns them into flat lines, found by barcode, sale price or
 * commercial product name, and counts lots for several stock indicators. Every method opens its
 * own context from the factory, reads without tracking and awaits the query before that context is
 * disposed. The three lookup methods share one projection expression, so each query gets the same
 * shape of line.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Produits.Lots;

public class StockRepository : Repository<StockSet>
{
    /// <summary>
    /// Kept as an expression tree so Entity Framework can turn it into SQL. Products that are not
    /// medicines get an empty CodeCNAS and are never psychotropic. NbrUnitesParConditionnement
    /// falls back to 0 for products that are neither medicines nor parapharmacy. Qte is what the
    /// lot holds now, while QteInitiale and PrixAchat come from the entry line.
    /// </summary>
    public static Expression<Func<StockSet, LigneStockDto>> StockSetToLigneStockDtoSelector = l => new LigneStockDto
    {
        Id = l.LigneEntreeSet.Id,
        ProduitId = l.LigneEntreeSet.ProduitId,
        CodeBarre = l.LigneEntreeSet.CodeBarre,
        Expiration = l.LigneEntreeSet.Expiration,
        DepotSetId = l.DepotSetId,
        Lot = l.LigneEntreeSet.Lot,
        PrixVente = l.LigneEntreeSet.PrixVente,
        NomCommercial = l.LigneEntreeSet.Produit.NomCommercial,
        Qte = l.Qte,
        QteInitiale = l.LigneEntreeSet.Qte,
        CodeCNAS = l.LigneEntreeSet.Produit is SPMedicament ? (l.LigneEntreeSet.Produit as SPMedicament).CodeCNAS : string.Empty,
        IsInventoried = l.IsInventoried,
        IsVrac = l.LigneEntreeSet.IsVrac,
        PrixVrac = l.LigneEntreeSet.PrixVrac,
        NbrUnitesParConditionnement =
            l.LigneEntreeSet.Produit is SPMedicament ? (l.LigneEntreeSet.Produit as SPMedicament).NbrUnitesParConditionnement :
            l.LigneEntreeSet.Produit is ParapharmacieSet ? (l.LigneEntreeSet.Produit as ParapharmacieSet).NbrUnitesParConditionnement : 0,
        PrixAchat = l.LigneEntreeSet.Net,
        EstPsychotrope = l.LigneEntreeSet.Produit is SPMedicament && (l.LigneEntreeSet.Produit as SPMedicament).DCI.EstPsychotrope
    };

    public StockRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory)
    {
    }

    internal async Task<IEnumerable<LigneStockDto>> GetLigneEntreeDtoByCodeBarreAsync(string codebarre,
        int depotSetId)
    {
        using DbContext context = _dbContextFactory();

        // Only lots of active products in the given depot are returned.
        return await ProjectWithDciAsync(
            context,
            context.Set<StockSet>()
                .AsNoTracking()
                .Where(l => l.LigneEntreeSet.CodeBarre == codebarre && l.DepotSetId == depotSetId && l.LigneEntreeSet.Produit.Actif));
    }

    internal async Task<IEnumerable<LigneStockDto>> GetLigneEntreeDtoByPrixAsync(decimal prix, int depotSetId)
    {
        using DbContext context = _dbContextFactory();

        return await ProjectWithDciAsync(
            context,
            context.Set<StockSet>()
                .AsNoTracking()
                .Where(l => l.LigneEntreeSet.PrixVente == prix && l.DepotSetId == depotSetId && l.LigneEntreeSet.Produit.Actif));
    }

    internal async Task<IEnumerable<LigneStockDto>> GetLigneEntreeDtoByProduitAsync(
        DalvoNo.Core.ForeignKeys.ForeignKeyEntity<Guid> produit, int depotSetId)
    {
        using DbContext context = _dbContextFactory();

        // Matches on the commercial name held in the key's Value, not on the product's id.
        return await ProjectWithDciAsync(
            context,
            context.Set<StockSet>()
                .AsNoTracking()
                .Where(l => l.LigneEntreeSet.Produit.NomCommercial == produit.Value && l.DepotSetId == depotSetId && l.LigneEntreeSet.Produit.Actif));
    }

    /// <summary>
    /// Builds the list inside the caller's await, while the context is still alive; the query would
    /// fail once the context is disposed.
    /// </summary>
    private static async Task<List<LigneStockDto>> ProjectWithDciAsync(DbContext context, IQueryable<StockSet> stock)
    {
        var lignes = await stock
            .Select(StockSetToLigneStockDtoSelector)
            .ToListAsync();

        return lignes;
    }

    internal async Task<(int AvecCompte, int SansCompte)> CompterLotsComptesAsync(int depotSetId)
    {
        using DbContext context = _dbContextFactory();

        // Only active products with a positive quantity in the given depot are counted, split on
        // whether the lot is counted. At most two groups come back.
        var rows = await context.Set<StockSet>()
            .AsNoTracking()
            .Where(s => s.DepotSetId == depotSetId && s.Qte > 0 && s.LigneEntreeSet.Produit.Actif)
            .GroupBy(s => s.IsInventoried)
            .Select(g => new { Compte = g.Key, Nb = g.Count() })
            .ToListAsync();

        // FirstOrDefault gives 0 when a group is absent, so a depot with three counted lots and
        // none uncounted returns (3, 0).
        int avec = rows.Where(e => e.Compte).Select(e => e.Nb).FirstOrDefault();
        int sans = rows.Where(e => !e.Compte).Select(e => e.Nb).FirstOrDefault();

        return (avec, sans);
    }

    /// <summary>
    /// Reads every depot, unlike the counts above.
    /// </summary>
    internal async Task<int> CompterLotsMargeNegativeAsync()
    {
        using DbContext context = _dbContextFactory();
        IQueryable<StockSet> stock = context.Set<StockSet>().AsNoTracking();
        // Runs two separate count queries and adds them, so a lot matched by both predicates adds
        // to both counts.
        int n1 = await stock.Where(MargeNegativeLot.PredicatBoite).CountAsync();
        int n2 = await stock.Where(MargeNegativeLot.PredicatVracSeul).CountAsync();
        return n1 + n2;
    }

    internal async Task<int> CompterLotsBlNonJustifiesAsync()
    {
        using DbContext context = _dbContextFactory();
        return await context.Set<StockSet>().AsNoTracking().CountAsync(BlNonJustifie.Predicat);
    }

    /// <summary>
    /// Returns null when no preparation with this barcode is still unpaid. Its service lines are
    /// loaded with it, because the context is disposed before the caller can load them.
    /// </summary>
    internal async Task<Preparation?> GetPreparationByCodeBarreAsync(string codebarre)
    {
        using DbContext context = _dbContextFactory();
        return await context.Set<Preparation>()
            .AsNoTracking()
            .Include(p => p.LigneServices)
            .FirstOrDefaultAsync(p => p.CodeBarre == codebarre && !p.EstEncaissee);
    }
}
