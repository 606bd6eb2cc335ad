/*
 * Closes an inventory through InventaireRepository and checks that closing stamps DateCloture and
 * clears the IsInventoried flag on stock rows.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Inventaires;

namespace Stock.Tests;

/// <summary>Inventory — closing an inventory, and the "counted" flag of the lots.</summary>
public class InventairesTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    [Fact]
    public async Task Cloturer_date_l_inventaire_et_remet_les_lots_a_non_comptes()
    {
        var (principal, _, lot) = await Donnees.LotAsync(db);
        await using (var ctx = db.Contexte())
        {
            // A stock row already marked as counted, so the close has a flag to reset.
            ctx.Add(new StockSet { LigneEntreeSetId = lot.Id, DepotSetId = principal.Id, Qte = 10m, IsInventoried = true, LastModifiedStock = DateTime.Now });
            await ctx.SaveChangesAsync();
        }
        var repo = new InventaireRepository(db.Fabrique);
        var inventaire = await repo.AddAsync(new InventairesSet { DateOuverture = DateTime.Now });

        await repo.CloturerInventaireAsync(inventaire!.Id);

        await using var lecture = db.Contexte();
        Assert.NotNull((await lecture.Set<InventairesSet>().SingleAsync(i => i.Id == inventaire.Id)).DateCloture);
        // The check spans every stock row in the database, so after closing no row anywhere may
        // still be flagged.
        Assert.False(await lecture.Set<StockSet>().AnyAsync(s => s.IsInventoried));
    }
}
