using System.Linq.Expressions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>
/// Inventaires : opérations de base, plus la clôture, la suppression qui restitue le stock compté
/// et le recalage de l'indicateur « compté » des lots.
/// </summary>
public class InventaireRepository(Func<DbContext> dbContextFactory) : Repository<InventairesSet>(dbContextFactory)
{
    /// <summary>
    /// Clôture l'inventaire (date de clôture) ; les lots redeviennent « non comptés » pour le
    /// prochain inventaire.
    /// </summary>
    public async Task CloturerInventaireAsync(int inventaireId)
    {
        await using var db = dbContextFactory();
        await using var transaction = await db.Database.BeginTransactionAsync();
        var inventaire = await db.Set<InventairesSet>().FirstAsync(i => i.Id == inventaireId);
        inventaire.DateCloture = DateTime.Now;
        await db.SaveChangesAsync();
        await db.Set<StockSet>().Where(s => s.IsInventoried)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.IsInventoried, false));
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Supprime les inventaires visés ; chaque ligne de comptage avait passé un mouvement de
    /// stock : ces mouvements sont supprimés avec elles, ce qui rend au stock ce que le comptage
    /// avait retiré (ou reprend ce qu'il avait ajouté).
    /// </summary>
    public async Task DeleteAvecRestitutionAsync(Expression<Func<InventairesSet, bool>> predicate)
    {
        await using var db = dbContextFactory();
        await using var transaction = await db.Database.BeginTransactionAsync();
        var ids = await db.Set<InventairesSet>().Where(predicate).Select(i => i.Id).ToListAsync();
        var mouvements = await db.Set<StockTransaction>()
            .Where(t => (t.StockTransactionType == StockTransactionType.AJUSTEMENT_INVENTAIRE || t.StockTransactionType == StockTransactionType.AJUSTEMENT_INVENTAIRE_FAUX_STOCK)
                        && db.Set<LigneInventaireSet>().Any(l => ids.Contains(l.InventairesSetId) && l.LigneEntreeSetId == t.LigneEntreeId && l.DepotSetId == t.DepotSetId))
            .Select(t => t.Id).ToListAsync();
        await db.Set<LigneInventaireSet>().Where(l => ids.Contains(l.InventairesSetId)).ExecuteDeleteAsync();
        await db.Set<StockTransaction>().Where(t => mouvements.Contains(t.Id)).ExecuteDeleteAsync();
        await db.Set<InventairesSet>().Where(i => ids.Contains(i.Id)).ExecuteDeleteAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Un lot est « compté » quand un inventaire encore ouvert porte une ligne pour ce lot dans ce
    /// dépôt ; l'indicateur est recalculé pour tous les lots.
    /// </summary>
    public async Task ResynchroniserIsInventoriedAsync()
    {
        await using var db = dbContextFactory();
        var lignesOuvertes = db.Set<LigneInventaireSet>().Where(l => l.InventairesSet.DateCloture == null);
        await db.Set<StockSet>()
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.IsInventoried,
                s => lignesOuvertes.Any(l => l.LigneEntreeSetId == s.LigneEntreeSetId && l.DepotSetId == s.DepotSetId)));
    }
}
