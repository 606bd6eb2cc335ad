using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Produits.Lots;

/// <summary>
/// Résultat d'un ajustement, rendu à l'appelant pour le message de confirmation et le
/// rafraîchissement.
/// </summary>
public sealed record ResultatAjustementStock(decimal QteAvant, decimal QteApres, decimal Delta);

/// <summary>
/// Écrit une correction de stock : aucun historique n'est jamais modifié, une correction est
/// toujours une ligne supplémentaire.
/// </summary>
/// <remarks>
/// <b>Deux écritures, une transaction.</b> Une ligne d'audit <c>AjustementStockSet</c> et une
/// ligne <c>StockTransaction</c>, enregistrées ensemble sous un verrou consultatif.
/// </remarks>
public class AjustementStockRepository : Repository<AjustementStockSet>
{
    public AjustementStockRepository(Func<DbContext> dbContextFactory) : base(dbContextFactory) { }

    /// <summary>Force la quantité en stock à <paramref name="qteCible"/>, delta calculé.</summary>
    public Task<ResultatAjustementStock> AjusterQteAsync(int ligneEntreeSetId, int depotSetId, decimal qteCible, string motif)
        => AppliquerAsync(ligneEntreeSetId, depotSetId, TypeAjustementStock.AjusterQte, qteCible, motif);

    /// <summary>Sort du stock <paramref name="qteASortir"/> sans qu'une vente ne l'explique.</summary>
    public Task<ResultatAjustementStock> SortirFauxStockAsync(int ligneEntreeSetId, int depotSetId, decimal qteASortir, string motif)
        => AppliquerAsync(ligneEntreeSetId, depotSetId, TypeAjustementStock.FauxStock, qteASortir, motif);

    private async Task<ResultatAjustementStock> AppliquerAsync(int ligneEntreeSetId, int depotSetId, TypeAjustementStock type, decimal valeur, string motif)
    {
        using var context = _dbContextFactory();
        await using var tx = await context.Database.BeginTransactionAsync();

        // Sérialise les mises à jour de stock : le stock est lu puis écrit sous ce verrou.
        await context.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(hashtext('StockSync'))");

        // No stock row for this lot and depot reads as 0, so a first correction starts from zero.
        var qteActuelle = await context.Set<StockSet>()
            .Where(s => s.LigneEntreeSetId == ligneEntreeSetId && s.DepotSetId == depotSetId)
            .Select(s => (decimal?)s.Qte)
            .FirstOrDefaultAsync() ?? 0m;

        // For a write-off the value is a quantity to remove; for a correction it is the target
        // itself. Example: stock 10, write off 3 gives target 7 and delta -3.
        var qteCible = type == TypeAjustementStock.FauxStock
            ? qteActuelle - valeur
            : valeur;

        if (type == TypeAjustementStock.FauxStock)
        {
            // A zero or negative write-off is refused before the stock check, so it never turns
            // into an increase.
            if (valeur <= 0)
                throw new InvalidOperationException("La quantité à sortir doit être supérieure à zéro.");
            // L'ajustement n'invente jamais de stock négatif.
            if (qteCible < 0)
                throw new InvalidOperationException($"Stock insuffisant : il ne reste que {qteActuelle:N2} en stock pour ce lot.");
        }
        else if (qteCible < 0)
        {
            throw new InvalidOperationException("La quantité cible ne peut pas être négative.");
        }

        // Delta is negative when stock goes down; the audit line and the stock transaction both
        // carry this signed value.
        var delta = qteCible - qteActuelle;
        if (delta == 0)
            throw new InvalidOperationException("Aucun changement : le stock est déjà à cette quantité.");

        // Instantané du prix de vente du lot, dans la même ligne d'audit que le Delta.
        var prixRevient = await context.Set<LigneEntreeSet>()
            .Where(l => l.Id == ligneEntreeSetId)
            .Select(l => (decimal?)l.PrixVente)   
            .FirstOrDefaultAsync();
        // The lot line may have disappeared since the screen loaded; failing here rolls back
        // before anything is written.
        if (prixRevient is not { } pr) throw new InvalidOperationException("Lot introuvable : la ligne d'entrée a été supprimée entre-temps.");
        // TotalDiff is delta times the price read above. Example: delta -3 at 2.50 gives -7.50.
        context.Add(new AjustementStockSet
        {
            LigneEntreeSetId = ligneEntreeSetId,
            DepotSetId = depotSetId,
            Type = type,
            Date = DateTime.Now,
            QteAvant = qteActuelle,
            QteApres = qteCible,
            QteDiff = delta,
            TotalDiff = delta * pr,
            Motif = motif,
        });

        // A write-off is recorded as a sale movement, so it is counted wherever sales are; a
        // correction is recorded as an adjustment.
        context.Add(new StockTransaction
        {
            DepotSetId = depotSetId,
            LigneEntreeId = ligneEntreeSetId,
            Qte = delta,
            LastModified = DateTime.Now,
            StockTransactionType = type == TypeAjustementStock.FauxStock
                ? StockTransactionType.FAUX_STOCK
                : StockTransactionType.ADJUSTMENT_STOCK,
        });

        // Both rows go in one save, inside the transaction that holds the advisory lock.
        await context.SaveChangesAsync();

        // Committing releases the transaction-scoped advisory lock; an exception before this
        // leaves nothing written.
        await tx.CommitAsync();
        return new ResultatAjustementStock(qteActuelle, qteCible, delta);
    }
}
