using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Stock.Inventaires;

public class LignesInventaireRepository(Func<DbContext> dbContextFactory) : Repository<LigneInventaireSet>(dbContextFactory)
{
    /// <summary>
    /// Applique un comptage au lot sélectionné : le stock du lot saisi est ajusté à la
    /// quantité comptée et l'écart est porté au journal de l'inventaire.
    /// </summary>
    // l'ajustement et sa trace sont indivisibles : un lot ajusté doit toujours
    // avoir sa ligne au journal, et inversement
    public async Task<ResultatComptageLot> ValiderComptageLotAsync(int inventaireId, int depotSetId,
        LigneStockDto ligneStockDto, decimal qteCompte)
    {
        // One context and one transaction cover the movement, the journal line and the inventory
        // totals.
        await using DbContext dbContext = dbContextFactory();

        var transaction = await dbContext.Database.BeginTransactionAsync();

        // The stock line is locked before the sum is read, so two counts on the same lot cannot
        // both start from the same stock.
        await dbContext.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(hashtext('StockSync'))");

        var ligneEntree = dbContext.Set<LigneEntreeSet>()
            .FirstOrDefault(l => l.Id == ligneStockDto.Id)
            ?? throw new InvalidOperationException("Lot introuvable.");

        if (ligneEntree.ProduitId != ligneStockDto.ProduitId)
            throw new InvalidOperationException(
                $"Le lot n°{ligneEntree.Id} n'appartient pas au produit « {ligneStockDto.NomCommercial} ».");

        // Stock is the sum of the signed movements for this depot and lot; with no rows it is 0.
        // Example: in 10, out 3 gives 7; a count of 5 gives an écart of -2.
        decimal stockAvant = dbContext.Set<StockTransaction>()
            .Where(s => s.DepotSetId == depotSetId && s.LigneEntreeId == ligneEntree.Id)
            .Sum(s => s.Qte);

        decimal ecart = qteCompte - stockAvant;

        if (ecart != 0)
            await dbContext.Set<StockTransaction>().AddAsync(new StockTransaction
            {
                DepotSetId = depotSetId,
                LigneEntreeId = ligneEntree.Id,
                Qte = ecart,
                LastModified = DateTime.Now,
                StockTransactionType = StockTransactionType.AJUSTEMENT_INVENTAIRE,
            });

        var ligneInventaireSet = new LigneInventaireSet
        {
            InventairesSetId = inventaireId,
            DepotSetId = depotSetId,
            LigneEntreeSetId = ligneEntree.Id,
            QteAvant = stockAvant,
            QteApres = qteCompte,
            QteDiff = qteCompte - stockAvant,
            TotalDiff = (qteCompte - stockAvant) * ligneEntree.Net,
            DateComptage = DateTime.Now,
        };

        await dbContext.Set<LigneInventaireSet>().AddAsync(ligneInventaireSet);
        await dbContext.SaveChangesAsync();
        await dbContext.Set<StockSet>().Where(s => s.DepotSetId == depotSetId && s.LigneEntreeSetId == ligneEntree.Id)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.IsInventoried, true));

        decimal totalDiff = await RecalculerTotalDiffAsync(dbContext, inventaireId);
        await transaction.CommitAsync();

        return new ResultatComptageLot(stockAvant, qteCompte, ligneInventaireSet.QteDiff, totalDiff);
    }

    /// <summary>
    /// Annule un ajustement d'inventaire par un mouvement inverse. L'inventaire n'est
    /// pas rouvert. Le mouvement d'origine et son annulation sont des lignes séparées du
    /// journal des transactions ; la ligne annulée quitte le détail de l'inventaire.
    /// </summary>
    public async Task<decimal> AnnulerAjustementAsync(int ligneInventaireId)
    {
        await using DbContext dbContext = dbContextFactory();

        var transaction = await dbContext.Database.BeginTransactionAsync();

        var ligneInventaireSet = dbContext.Set<LigneInventaireSet>()
            .Include(l => l.LigneEntreeSet)
            .Include(l => l.InventairesSet)
            .FirstOrDefault(l => l.Id == ligneInventaireId)
            ?? throw new InvalidOperationException($"{nameof(LigneInventaireSet)} n'a pas été trouvé");

        // A line with no écart has nothing to reverse and is refused.
        if (ligneInventaireSet.QteDiff == 0)
            throw new InvalidOperationException("Ce mouvement n'apporte aucun écart : il n'a rien à annuler.");

        await dbContext.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(hashtext('StockSync'))");

        // l'annulation restitue exactement ce que l'ajustement avait retiré
        await dbContext.Set<StockTransaction>().AddAsync(new StockTransaction
        {
            DepotSetId = ligneInventaireSet.DepotSetId,
            LigneEntreeId = ligneInventaireSet.LigneEntreeSetId,
            Qte = -ligneInventaireSet.QteDiff,
            LastModified = DateTime.Now,
            StockTransactionType = StockTransactionType.AJUSTEMENT_INVENTAIRE,
        });

        // The cancelled line leaves the inventory's detail, so it can be cancelled only once; the
        // lot's movements keep both the adjustment and its reversal.
        dbContext.Set<LigneInventaireSet>().Remove(ligneInventaireSet);

        await dbContext.SaveChangesAsync();

        decimal totalDiff = await RecalculerTotalDiffAsync(dbContext, ligneInventaireSet.InventairesSetId);
        await transaction.CommitAsync();
        return totalDiff;
    }

    /// <summary>Valeur d'achat des écarts de l'inventaire : somme des lignes, portée sur l'inventaire.</summary>
    private static async Task<decimal> RecalculerTotalDiffAsync(DbContext dbContext, int inventaireId)
    {
        decimal totalDiff = await dbContext.Set<LigneInventaireSet>()
            .Where(l => l.InventairesSetId == inventaireId).SumAsync(l => l.TotalDiff);
        var inventaireSet = dbContext.Set<InventairesSet>().First(i => i.Id == inventaireId);
        inventaireSet.TotalDiff = totalDiff;
        await dbContext.SaveChangesAsync();
        return totalDiff;
    }
}
