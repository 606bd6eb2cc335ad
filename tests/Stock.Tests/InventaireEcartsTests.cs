using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Inventaires;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>
/// Inventory: the differences of an opened inventory are listed through
/// LignesInventaireViewModel (built as the container builds it, with its search) as the flat
/// LigneInventaireJournalEntity rows the "Écarts" grid shows: product, lot and depot filled.
/// InventairesViewModel itself can't be built off WPF (its product search holds a
/// CollectionViewSource); its opening sets the filter and refreshes as below.
/// </summary>
public class InventaireEcartsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    // The page goes to the grid on the WPF dispatcher (EntityViewModel.LoadPagePKables): here the
    // page is read by the same repository call, with the query the view model set.
    private sealed class Ecarts(LignesInventaireRepository r, SearchViewModel<LigneInventaireSet> recherche) : LignesInventaireViewModel(r, null!, null!, recherche)
    {
        protected override Task LoadPagePKables<TResult>(Expression<Func<LigneInventaireSet, TResult>> s, int i, Expression<Func<LigneInventaireSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    [Fact]
    public async Task Les_ecarts_d_un_inventaire_ouvert_portent_produit_lot_et_depot()
    {
        var (principal, _, lot) = await Donnees.LotAsync(db);
        await using (var ctx = db.Contexte())
        {
            ctx.Add(new StockTransaction { DepotSetId = principal.Id, LigneEntreeId = lot.Id, Qte = 10m, LastModified = DateTime.Now, StockTransactionType = StockTransactionType.REGULARISATION });
            await ctx.SaveChangesAsync();
        }
        var inventaires = new InventaireRepository(db.Fabrique);
        var inventaire = (await inventaires.AddAsync(new InventairesSet { DateOuverture = DateTime.Now }))!;
        var autre = (await inventaires.AddAsync(new InventairesSet { DateOuverture = DateTime.Now }))!;
        var repo = new LignesInventaireRepository(db.Fabrique);
        await repo.ValiderComptageLotAsync(inventaire.Id, principal.Id, new LigneStockDto { Id = lot.Id, ProduitId = lot.ProduitId }, 7m);
        await repo.ValiderComptageLotAsync(autre.Id, principal.Id, new LigneStockDto { Id = lot.Id, ProduitId = lot.ProduitId }, 6m);
        var ecarts = new Ecarts(repo, new SearchViewModel<LigneInventaireSet>(db.Fabrique, new LigneInventaireFixedCriterionDefinitionsFactory()));
        Assert.NotNull(ecarts.SearchViewModel);

        ecarts.RefreshPredicate = l => l.InventairesSetId == inventaire.Id;
        ecarts.RefreshCommand.Execute();

        var page = await repo.GetOffsetPaginatedIPKablesAsync(ecarts.CurrentProjector, ecarts.Predicate, ecarts.RefreshOrder, ecarts.PageSize, 0, null, false, ecarts.Includs);
        var ecart = Assert.IsType<LigneInventaireJournalEntity>(Assert.Single(page));
        Assert.Equal(("DOLIPRANE 1G", "L1", "Pharmacie", 10m, 7m, -3m), (ecart.NomCommercial, ecart.Lot, ecart.Depot, ecart.QteAvant, ecart.QteApres, ecart.QteDiff));
    }
}
