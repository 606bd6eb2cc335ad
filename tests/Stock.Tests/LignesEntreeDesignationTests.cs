using System.Linq.Expressions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>A reopened regularisation lists its lines with their product's name. The lines list hands
/// its page to the grid on the WPF dispatcher (EntityViewModel.LoadPagePKables): here the page is read by the same
/// repository call, with the query and includes the view model set.</summary>
public class LignesEntreeDesignationTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    private sealed class Lignes(PgDatabase db) : LigneEntreesViewModel(null!, null!, new Repository<ProduitSet, Guid>(db.Fabrique),
        new Repository<InventairesSet>(db.Fabrique), new StockRepository(db.Fabrique), new LigneEntreeRepository(db.Fabrique), db.Fabrique)
    {
        protected override Task LoadPagePKables<TResult>(Expression<Func<LigneEntreeSet, TResult>> s, int i, Expression<Func<LigneEntreeSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    private sealed class Regularisation(PgDatabase db, LigneEntreesViewModel lignes)
        : EntreeMasterDetailViewModel<EntreeRegularisationSet>(new Repository<EntreeRegularisationSet>(db.Fabrique), lignes)
    {
        public Task Ouvrir(EntreeRegularisationSet entree) => UpdateAction(entree);
    }

    [Fact]
    public async Task Une_regularisation_rouverte_montre_le_produit_de_ses_lignes()
    {
        var (_, _, lot) = await Donnees.LotAsync(db);
        var lignes = new Lignes(db);
        var regularisation = new Regularisation(db, lignes);

        await regularisation.Ouvrir(new EntreeRegularisationSet { Id = lot.EntreeId });

        var page = await new LigneEntreeRepository(db.Fabrique).GetOffsetPaginatedIPKablesAsync(
            lignes.Projector ?? lignes.CurrentProjector, lignes.Predicate, lignes.RefreshOrder, lignes.PageSize, 0, null, false, lignes.Includs);
        Assert.Equal("DOLIPRANE 1G", Assert.IsType<LigneEntreeSet>(Assert.Single(page)).NomCommercial);
    }
}
