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
        StockRepository.VerrouillerLigneStock(dbContext, ligneStockDto.StockId);

        var ligneEntree = dbContext.Set<LigneEntreeSet>()
            .FirstOrDefault(l => l.Id == ligneStockDto.LigneEntreeId)
            ?? throw new InvalidOperationException("Lot introuvable.");

        if (ligneEntree.ProduitId != ligneStockDto.ProduitSet.Id)
            throw new InvalidOperationException(
                $"Le lot n°{ligneEntree.Id} n'appartient pas au produit « {ligneStockDto.ProduitSet.NomCommercial} ».");

        // Stock is entries (sens 0) minus exits for this depot and lot; with no rows it is 0.
        // Example: in 10, out 3 gives 7; a count of 5 gives an écart of -2.
        decimal stockAvant = dbContext.Set<StockTransaction>()
            .Where(s => s.DepotSetId == depotSetId && s.LigneEntreeId == ligneStockDto.LigneEntreeId)
            .GroupBy(s => new { s.DepotSetId, s.LigneEntreeId })
            .Select(g => g.Sum(s => s.SensTransaction == 0 ? s.Qte : -s.Qte) as decimal?)
            .FirstOrDefault() ?? 0m;

        decimal ecart = qteCompte - stockAvant;

        const byte OperationInventaire = 13;
        var mouvement = (await dbContext.Set<StockTransaction>().AddAsync(new StockTransaction
        {
            DepotSetId = depotSetId,
            ProduitId = ligneEntree.ProduitId,
            LigneEntreeId = ligneEntree.Id,
            Qte = Math.Abs(ecart),
            SensTransaction = ecart >= 0 ? (byte)0 : (byte)1,
            DernierAcha = ligneEntree.UnitePrixAchatPublic,
            DernierAchatHt = ligneEntree.UnitePrixAchatHt,
            PourcentageTva = ligneEntree.PourcentageTva,
            PourcentageMarge = ligneEntree.PourcentageMarge,
            DatePeremption = ligneEntree.Expiration,
            TypeBonMatricule = (byte?)null,
            OperationId = OperationInventaire,
            ItemId = 0,
            NumLot = ligneEntree.Lot,
            UserId = App.CurrentUser?.Id ?? 0,
            StationId = App.CurrentStation?.Id ?? 0,
        })).Entity;
        // Saved first so the movement has its Id before the journal line refers to it.
        await dbContext.SaveChangesAsync();

        mouvement = dbContext.Set<StockTransaction>().First(s => s.Id == mouvement.Id);
        var ligneInventaireSet = new LigneInventaireSet
        {
            InventairesSetId = inventaireId,
            StransactionId = mouvement.Id,
            QteAvant = stockAvant,
            QteDiff = qteCompte - stockAvant,
        };

        await dbContext.Set<LigneInventaireSet>().AddAsync(ligneInventaireSet);
        // Saved so the line has its Id before the database function is called with it.
        await dbContext.SaveChangesAsync();

        decimal totalDiff = await dbContext.Database
            .SqlQuery<decimal>($"SELECT ecart_valeur_achat('STOCK', {ligneInventaireSet.Id}) AS \"Value\"")
            .FirstAsync();

        var inventaireSet = dbContext.Set<InventairesSet>()
            .Include(i => i.LignesInventairesSet)
            .First(i => i.Id == inventaireId);
        // TotalDiff is replaced by the database result, while QteDiff is added to.
        inventaireSet.TotalDiff = totalDiff;
        inventaireSet.QteDiff += ligneInventaireSet.QteDiff;

        await dbContext.SaveChangesAsync();
        await transaction.CommitAsync();

        // Caches and listeners are notified only after the commit.
        Recent<Entities.StockEntity>.SetRecentStale();
        Recent<LigneStockDto>.SetRecentStale();
        ChangeNotificationService.NotifyChange("achats.mouvements");

        return new ResultatComptageLot(stockAvant, qteCompte, ligneInventaireSet.QteDiff, totalDiff);
    }

    /// <summary>
    /// Annule un ajustement d'inventaire par un mouvement inverse. L'inventaire n'est
    /// pas rouvert. Le mouvement d'origine et son annulation sont des lignes séparées du
    /// journal des transactions.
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

        StockRepository.VerrouillerLigneStock(dbContext, ligneInventaireSet.LigneEntreeSet.LigneStockSet.Id);

        // Same stock formula as the count, summed without grouping.
        decimal stockAvant = dbContext.Set<StockTransaction>()
            .Where(s => s.DepotSetId == ligneInventaireSet.DepotSetId && s.LigneEntreeId == ligneInventaireSet.LigneEntreeId)
            .Sum(s => s.SensTransaction == 0 ? s.Qte : -s.Qte);

        // l'annulation restitue exactement ce que l'ajustement avait retiré
        const byte OperationInventaire = 13;
        var mouvementAnnulation = (await dbContext.Set<StockTransaction>().AddAsync(new StockTransaction
        {
            DepotSetId = ligneInventaireSet.DepotSetId,
            ProduitId = ligneInventaireSet.ProduitId,
            LigneEntreeId = ligneInventaireSet.LigneEntreeId,
            Qte = Math.Abs(ligneInventaireSet.QteDiff),
            // un compte trop haut avait ajouté : l'annulation retire ; l'inverse s'applique
            SensTransaction = ligneInventaireSet.QteDiff >= 0 ? (byte)1 : (byte)0,
            DernierAcha = ligneInventaireSet.LigneEntreeSet.UnitePrixAchatPublic,
            DernierAchatHt = ligneInventaireSet.LigneEntreeSet.UnitePrixAchatHt,
            PourcentageTva = ligneInventaireSet.LigneEntreeSet.PourcentageTva,
            PourcentageMarge = ligneInventaireSet.LigneEntreeSet.PourcentageMarge,
            DatePeremption = ligneInventaireSet.LigneEntreeSet.Expiration,
            TypeBonMatricule = (byte?)null,
            OperationId = OperationInventaire,
            ItemId = 0,
            NumLot = ligneInventaireSet.LigneEntreeSet.Lot,
            UserId = App.CurrentUser?.Id ?? 0,
            StationId = App.CurrentStation?.Id ?? 0,
        })).Entity;
        await dbContext.SaveChangesAsync();

        // The reversal is its own journal line with the opposite QteDiff, so the inventory QteDiff
        // returns to its earlier value. Example: an adjustment of -2 gets a reversal of +2.
        // OrgineId 2 marks this line.
        var ligneAnnulation = new LigneInventaireSet
        {
            StransactionId = mouvementAnnulation.Id,
            InventairesSetId = ligneInventaireSet.InventairesSetId,
            QteAvant = stockAvant,
            QteDiff = -(ligneInventaireSet.QteDiff),
            OrgineId = 2
        };

        await dbContext.Set<LigneInventaireSet>().AddAsync(ligneAnnulation);

        await dbContext.SaveChangesAsync();

        decimal totalDiff = await dbContext.Database
            .SqlQuery<decimal>($"SELECT ecart_valeur_achat('STOCK', {ligneAnnulation.Id}) AS \"Value\"")
            .FirstAsync();

        var inventaireSet = dbContext.Set<InventairesSet>()
            .Include(i => i.LignesInventairesSet)
            .First(i => i.Id == ligneInventaireSet.InventairesSetId);
        inventaireSet.QteDiff += ligneAnnulation.QteDiff;
        inventaireSet.TotalDiff = totalDiff;

        await dbContext.SaveChangesAsync();
        await transaction.CommitAsync();

        Recent<Entities.StockEntity>.SetRecentStale();
        Recent<LigneStockDto>.SetRecentStale();
        ChangeNotificationService.NotifyChange("achats.mouvements");
        return totalDiff;
    }
}
