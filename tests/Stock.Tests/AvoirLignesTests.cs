using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Prism.Ioc;
using Prism.Unity;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Stock.Avoirs;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>
/// Supplier credit notes: once the credit note is handed to its lines (as
/// AvoirEntityVieModel does on opening and after each save), the supplier's returnable lots load
/// and the lines listed are that credit note's own, with their product and lot.
/// </summary>
public class AvoirLignesTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    // The lines hand their page to the grid on the WPF dispatcher (EntityViewModel.LoadPagePKables):
    // here the page is read by the same repository call, with the query the view model set.
    private sealed class Lignes(Repository<LigneAvoirSet> r) : LigneAvoirViewModel(r, null!)
    {
        public int Chargements;
        protected override Task LoadPagePKables<TResult>(Expression<Func<LigneAvoirSet, TResult>> s, int i, Expression<Func<LigneAvoirSet, bool>> p, List<object> a = null, string o = "", params string[] n)
        {
            Chargements++;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task L_avoir_pose_charge_ses_lots_renvoyables_et_ne_liste_que_ses_lignes()
    {
        var (principal, _, _) = await Donnees.LotAsync(db);
        var fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE A", Actif = true };
        var facture = new EntreeFournisseurSet { Fournisseur = fournisseur, Numero = "FA-1", DateEntree = DateTime.Today, TypeEntree = TypeEntree.Facture };
        var avoir = new EntreeAvoirSet { Fournisseur = fournisseur, Numero = "AV-1", DateEntree = DateTime.Today };
        var autreAvoir = new EntreeAvoirSet { Fournisseur = fournisseur, Numero = "AV-2", DateEntree = DateTime.Today };
        LigneEntreeSet lot;
        await using (var ctx = db.Contexte())
        {
            ctx.AddRange(fournisseur, facture, avoir, autreAvoir);
            await ctx.SaveChangesAsync();
            lot = new LigneEntreeSet { EntreeId = facture.Id, ProduitId = ctx.Set<ProduitSet>().First().Id, DepotSetId = principal.Id, Lot = "LA", Qte = 10m, PrixVente = 100m, CodeBarre = "A" + Guid.NewGuid().ToString("N")[..8], Observation = "" };
            ctx.Add(lot);
            await ctx.SaveChangesAsync();
            ctx.AddRange(new LigneAvoirSet { EntreeAvoirSetId = avoir.Id, LigneEntreeSetId = lot.Id, Qte = 2m, TotalNet = 200m },
                new LigneAvoirSet { EntreeAvoirSetId = autreAvoir.Id, LigneEntreeSetId = lot.Id, Qte = 1m, TotalNet = 100m },
                new StockSet { LigneEntreeSetId = lot.Id, DepotSetId = principal.Id, Qte = 7m, LastModifiedStock = DateTime.Now });
            await ctx.SaveChangesAsync();
        }
        // The lines view model reads its lot repository from the container, as the program registers it.
        var conteneur = new UnityContainerExtension();
        conteneur.RegisterInstance(typeof(LigneEntreeRepository), new LigneEntreeRepository(db.Fabrique));
        ContainerLocator.ResetContainer();
        ContainerLocator.SetContainerExtension(() => conteneur);
        try
        {
            var repo = new Repository<LigneAvoirSet>(db.Fabrique);
            var lignes = new Lignes(repo);
            Assert.Null(lignes.LigneEntreeSets);

            await using (var ctx = db.Contexte())
                lignes.EntreeAvoirSet = await ctx.Set<EntreeAvoirSet>().AsNoTracking().SingleAsync(a => a.Id == avoir.Id);

            for (int i = 0; i < 100 && lignes.LigneEntreeSets is null; i++) await Task.Delay(50);
            Assert.Equal(lot.Id, Assert.Single(lignes.LigneEntreeSets!).Id);
            Assert.Equal(1, lignes.Chargements);
            var page = await repo.GetOffsetPaginatedIPKablesAsync(lignes.CurrentProjector, lignes.Predicate, lignes.RefreshOrder, lignes.PageSize, 0, null, false, lignes.Includs);
            var ligne = Assert.IsType<LigneAvoirSet>(Assert.Single(page));
            Assert.Equal(("DOLIPRANE 1G", "LA", 200m), (ligne.LigneEntreeSet.Produit.NomCommercial, ligne.LigneEntreeSet.Lot, ligne.TotalNet));
        }
        finally
        {
            ContainerLocator.ResetContainer();
        }
    }
}
