using System.Linq.Expressions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Produits.Lots;
using DalvoNo.Modules.Stock.EntreesFournisseurs;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace Stock.Tests;

/// <summary>The lines list of a new receipt shows only that receipt's lines, before and after its
/// header is saved. Nouveau and Valider are AppCommands (their Execute mentions WPF) and the save hands the row to
/// the grid on the WPF dispatcher, so the test enters at the steps they run: NouveauAction, then ValiderNouveau.</summary>
public class EntreeMaitreDetailTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    // The lines list hands its page to the grid on the WPF dispatcher (EntityViewModel.LoadPagePKables): here the
    // page is read by the same repository call, with the query the view model set.
    private sealed class Lignes(PgDatabase db) : LigneEntreesViewModel(null!, null!, new Repository<ProduitSet, Guid>(db.Fabrique),
        new Repository<InventairesSet>(db.Fabrique), new StockRepository(db.Fabrique), new LigneEntreeRepository(db.Fabrique), db.Fabrique)
    {
        protected override Task LoadPagePKables<TResult>(Expression<Func<LigneEntreeSet, TResult>> s, int i, Expression<Func<LigneEntreeSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    private sealed class Reception(PgDatabase db, LigneEntreesViewModel lignes)
        : EntreeMasterDetailViewModel<EntreeFournisseurSet>(new EntreeFournisseurRepository(db.Fabrique), lignes)
    {
        public void Nouveau() => NouveauAction();
        public Task<EntreeFournisseurSet> EnregistrerNouveauAsync() => ValiderNouveau(Entity, null!);
    }

    [Fact]
    public async Task Une_nouvelle_reception_ne_liste_que_ses_propres_lignes()
    {
        var (_, _, autre) = await Donnees.LotAsync(db);
        var repoLignes = new LigneEntreeRepository(db.Fabrique);
        var lignes = new Lignes(db);
        var reception = new Reception(db, lignes);
        Task<List<IPKable<int>>> PageAsync() => repoLignes.GetOffsetPaginatedIPKablesAsync(lignes.CurrentProjector, lignes.Predicate, lignes.RefreshOrder, 0, 0);

        reception.Nouveau();
        Assert.Empty(await PageAsync());

        var fournisseur = new FournisseurSet { Id = Guid.NewGuid(), Nom = "GROSSISTE", Actif = true };
        await using (var ctx = db.Contexte()) { ctx.Add(fournisseur); await ctx.SaveChangesAsync(); }
        reception.Entity.FournisseurId = fournisseur.Id;
        reception.Entity.Numero = "F-36";
        await reception.EnregistrerNouveauAsync();
        var ligne = await repoLignes.ValiderNouveauAsync(new LigneEntreeSet { EntreeId = reception.Entity.Id, ProduitId = autre.ProduitId, Lot = "N1", Qte = 3m, PrixVente = 250m });
        lignes.RefreshCommand.Execute();

        Assert.Equal(ligne.Id, Assert.Single(await PageAsync()).Id);
    }
}
