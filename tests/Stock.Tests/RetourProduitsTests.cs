using System.Linq.Expressions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.RetourProduits;

namespace Stock.Tests;

/// <summary>Product returns journal: of a counter sale of 2 boxes and 1 box brought back, only the return is listed.</summary>
public class RetourProduitsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    // The journal hands its page to the grid on the WPF dispatcher (EntityViewModel.LoadPagePKables): here the
    // page is read by the same repository call, with the query the view model set.
    private sealed class Journal(Repository<LigneSortieSet> r, PgDatabase db) : RetourProduitsJournalViewModel(r, new SearchViewModel<LigneSortieSet>(db.Fabrique))
    {
        protected override Task LoadPagePKables<TResult>(Expression<Func<LigneSortieSet, TResult>> s, int i, Expression<Func<LigneSortieSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    [Fact]
    public async Task Le_journal_ne_liste_que_les_lignes_rendues()
    {
        var (_, _, lot) = await Donnees.LotAsync(db);
        await using (var ctx = db.Contexte())
        {
            var vente = new SortieVenteLibreSet { SessionSet = new SessionSet { PosteSet = new PosteSet { NumeroSerie = "1", NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now }, Date = DateTime.Now, TotalSortie = 250m, TotalNet = 250m };
            vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot.Id, Lot = "L1", Qte = 2, PrixVente = 250m, TotalVente = 500m });
            vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot.Id, Lot = "L1", Qte = -1, PrixVente = 250m, TotalVente = -250m });
            ctx.Add(vente);
            await ctx.SaveChangesAsync();
        }
        var repo = new Repository<LigneSortieSet>(db.Fabrique);
        var vm = new Journal(repo, db);

        vm.RefreshCommand.Execute();

        var retour = (RetourProduitJournalEntity)Assert.Single(await repo.GetOffsetPaginatedIPKablesAsync(vm.CurrentProjector, vm.Predicate, vm.RefreshOrder, 0, 0));
        Assert.Equal(("DOLIPRANE 1G", "L1", 1m, 250m, "Admin"), (retour.Produit, retour.Lot, retour.Qte, retour.PrixVente, retour.CreeParAffichage));
    }
}
