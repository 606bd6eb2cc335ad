/*
 * Checks the product returns journal: a sale line with a negative quantity on a lot received on a
 * supplier invoice must show that supplier's name as its origin. The view model's refresh builds
 * the projector, predicate and order, and the test then reads the page itself from the same
 * repository using them.
 */
using System.Linq.Expressions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.RetourProduits;

namespace Stock.Tests;

/// <summary>Product returns journal: a box brought back from a lot received on a supplier invoice shows that supplier as its origin.</summary>
public class RetourProduitsOrigineTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    // As in RetourProduitsTests: the page the view model would hand to the grid is read by the same repository call.
    private sealed class Journal(Repository<LigneSortieSet> r, PgDatabase db) : RetourProduitsJournalViewModel(r, new SearchViewModel<LigneSortieSet>(db.Fabrique))
    {
        /// <summary>
        /// Doing nothing here stops RefreshCommand from loading a page and leaves only its query
        /// settings for the test to use.
        /// </summary>
        protected override Task LoadPagePKables<TResult>(Expression<Func<LigneSortieSet, TResult>> s, int i, Expression<Func<LigneSortieSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    [Fact]
    public async Task Le_retour_montre_le_fournisseur_du_lot()
    {
        var (principal, _, _) = await Donnees.LotAsync(db);
        var fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE A", Actif = true };
        var facture = new EntreeFournisseurSet { Fournisseur = fournisseur, Numero = "FA-1", DateEntree = DateTime.Today, TypeEntree = TypeEntree.Facture };
        await using (var ctx = db.Contexte())
        {
            ctx.AddRange(fournisseur, facture);
            await ctx.SaveChangesAsync();
            var lot = new LigneEntreeSet { EntreeId = facture.Id, ProduitId = ctx.Set<ProduitSet>().First().Id, DepotSetId = principal.Id, Lot = "LA", Qte = 10m, PrixVente = 100m, CodeBarre = "A" + Guid.NewGuid().ToString("N")[..8], Observation = "" };
            ctx.Add(lot);
            await ctx.SaveChangesAsync();
            // The sale needs a session on a till post, and its totals are negative because it
            // records a return.
            var vente = new SortieVenteLibreSet { SessionSet = new SessionSet { PosteSet = new PosteSet { NumeroSerie = "1", NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now }, Date = DateTime.Now, TotalSortie = -100m, TotalNet = -100m };
            // Qte -1 on lot LA is the box brought back.
            vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = lot.Id, Lot = "LA", Qte = -1, PrixVente = 100m, TotalVente = -100m });
            ctx.Add(vente);
            await ctx.SaveChangesAsync();
        }
        var repo = new Repository<LigneSortieSet>(db.Fabrique);
        var vm = new Journal(repo, db);

        vm.RefreshCommand.Execute();

        // Assert.Single requires the journal to hold just this return; the row is cast to
        // RetourProduitJournalEntity so that Lot and Origine can be read.
        var retour = (RetourProduitJournalEntity)Assert.Single(await repo.GetOffsetPaginatedIPKablesAsync(vm.CurrentProjector, vm.Predicate, vm.RefreshOrder, 0, 0));
        Assert.Equal(("LA", "GROSSISTE A"), (retour.Lot, retour.Origine));
    }
}
