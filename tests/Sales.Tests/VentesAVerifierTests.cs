/*
 * Seeds one counter sale on a fresh product and reads it back through three paths: the to-verify
 * repository, which reports hand-typed lines per line and per product within a date range, and the
 * sold-lots and near-expiry journals. The two journal view models are subclassed so their own page
 * load does nothing, and PageAsync runs the same repository query with the view model's projector,
 * predicate and order. Nothing is seeded by the collection fixture, so each test calls VenteAsync
 * first. Every assertion filters on the random product name in _nom, so rows left by other tests
 * in the shared database are ignored.
 */
using System.Linq.Expressions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Sorties.LotsProchePeremption;
using DalvoNo.Modules.Sorties.LotsSorties;
using DalvoNo.Modules.Sorties.Ventes.VentesAVerifier;

namespace Sales.Tests;

/// <summary>Sales to check (lines typed by hand) and the sold and near-expiry lot journals, on one counter sale:
/// 2 boxes of a lot expiring in ten days typed by hand, 1 box of a lot expiring in two years scanned.</summary>
[Collection(CollectionVentes.Nom)]
public class VentesAVerifierTests(BaseDeVentes b)
{
    /// <summary>
    /// Eight hex characters of a new GUID give each test-class instance its own product name, and
    /// that name is the only key the assertions use to find their rows.
    /// </summary>
    private readonly string _nom = "VERIF " + Guid.NewGuid().ToString("N")[..8];

    // The journals hand their page to the grid on the WPF dispatcher (EntityViewModel.LoadPagePKables): here the
    // page is read by the same repository call, with the query the view model set.
    private sealed class Peremption(Repository<StockSet> r) : LotsProchePeremptionViewModel(r)
    {
        /// <summary>
        /// Returning a completed task means the view model never fills a grid; the test reads the
        /// page itself through PageAsync.
        /// </summary>
        protected override Task LoadPagePKables<TResult>(Expression<Func<StockSet, TResult>> s, int i, Expression<Func<StockSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    private sealed class Sorties(Repository<LigneSortieSet> r, Func<Microsoft.EntityFrameworkCore.DbContext> f) : LotsSortiesViewModel(r, f)
    {
        protected override Task LoadPagePKables<TResult>(Expression<Func<LigneSortieSet, TResult>> s, int i, Expression<Func<LigneSortieSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    /// <summary>
    /// Projector wins when set, otherwise CurrentProjector is used, and the view model's Predicate
    /// and RefreshOrder are passed unchanged, so the rows are the ones the journal would display.
    /// </summary>
    private static Task<List<IPKable<int>>> PageAsync<T>(DalvoNo.Core.Base.EntityViewModel<T> vm, Repository<T> r) where T : Prism.Mvvm.BindableBase, IPKable<int>, new()
        => r.GetOffsetPaginatedIPKablesAsync(vm.Projector ?? vm.CurrentProjector, vm.Predicate, vm.RefreshOrder, 0, 0);

    private async Task VenteAsync()
    {
        // The barcode is 13 hex characters of another GUID, so it does not collide with products
        // seeded by other tests.
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = _nom, Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13] };
        var depot = new DepotSet { Designation = "Officine", Actif = true };
        // Each lot comes from its own regularisation entry of 5 boxes, with sale price 300 and net
        // cost 200. Its barcode is the product's barcode plus the lot name, so the two lots stay
        // distinct.
        LigneEntreeSet Lot(string lot, DateTime exp) => new() { Entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise" }, DepotSet = depot, ProduitId = produit.Id, Lot = lot, Expiration = exp, Qte = 5, PrixVente = 300m, Net = 200m, CodeBarre = produit.CodeBarre + lot, Observation = "" };
        // Only the lot expiring in ten days should reach the near-expiry journal; the two-year lot
        // is the control.
        var (proche, loin) = (Lot("P1", DateTime.Today.AddDays(10)), Lot("P2", DateTime.Today.AddYears(2)));
        // Product and lots are saved in their own context first, so proche.Id and loin.Id are set
        // before the sale lines refer to them.
        using (var db = b.Fabrique())
        {
            db.AddRange(produit, proche, loin);
            await db.SaveChangesAsync();
        }
        // The sale totals 900: 2 × 300 on P1 plus 1 × 300 on P2.
        var vente = new SortieVenteLibreSet { SessionSet = new SessionSet { PosteSet = new PosteSet { NumeroSerie = Guid.NewGuid().ToString("N"), NomPC = "PC", NomCaisse = "C1", IsCaisse = true }, DateOuverture = DateTime.Now }, Date = DateTime.Now, TotalSortie = 900m, TotalNet = 900m };
        // Only this line sets SaisieManuelle, so it is the only line the to-verify report may
        // return; the P2 line counts as scanned.
        vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = proche.Id, Lot = "P1", Qte = 2, PrixVente = 300m, TotalVente = 600m, SaisieManuelle = true });
        vente.LigneSortieSets.Add(new LigneSortieLibreSet { LigneEntreesId = loin.Id, Lot = "P2", Qte = 1, PrixVente = 300m, TotalVente = 300m });
        await new Repository<SortieVenteLibreSet>(b.Fabrique).AddAsync(vente);
    }

    [Fact]
    public async Task Les_lignes_saisies_a_la_main_sont_a_verifier_sur_leur_periode()
    {
        await VenteAsync();
        var repo = new VentesAVerifierRepository(() => new AppDbContext());

        // A range from today to today contains the sale just made.
        var (produits, lignes) = await repo.GetAsync(DateTime.Today, DateTime.Today);
        var ligne = Assert.Single(lignes, l => l.Produit == _nom);
        Assert.Equal(("P1", 2m, 600m, "Admin"), (ligne.Lot, ligne.Qte, ligne.Total, ligne.Vendeur));
        var produit = Assert.Single(produits, p => p.Produit == _nom);
        // The per-product summary counts only the hand-typed line: 1 line, 2 boxes, 600 = 2 × 300,
        // with the scanned P2 line left out.
        Assert.Equal((1, 2m, 600m), (produit.NbLignes, produit.QteTotale, produit.MontantTotal));
        // A range from three days ago to yesterday ends before today, so the same sale must not be
        // listed.
        Assert.DoesNotContain((await repo.GetAsync(DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-1))).Lignes, l => l.Produit == _nom);
    }

    [Fact]
    public async Task Les_journaux_listent_les_lots_sortis_et_les_lots_proches_de_la_peremption()
    {
        await VenteAsync();
        var (stock, lignes) = (new Repository<StockSet>(b.Fabrique), new Repository<LigneSortieSet>(b.Fabrique));

        // The sold-lots journal lists both lines, typed or scanned. Order makes the check
        // independent of the journal's own sort.
        var sortis = (await PageAsync(new Sorties(lignes, b.Fabrique), lignes)).Cast<LotSortieJournalEntity>().Where(l => l.Produit == _nom).ToList();
        Assert.Equal(["P1", "P2"], sortis.Select(l => l.Lot).Order());
        Assert.All(sortis, l => Assert.Equal(("Vente libre", "Admin"), (l.Canal, l.Employe)));

        // The near-expiry journal reads stock rows, not sale lines, and P2 must be absent.
        var proches = (await PageAsync(new Peremption(stock), stock)).Cast<LotProchePeremptionEntity>().Where(l => l.Produit == _nom);
        var lot = Assert.Single(proches);
        // Remaining quantity 3 = 5 received − 2 sold. Its value 600 = 3 × 200 uses the net cost,
        // not the sale price of 300.
        Assert.Equal(("P1", 3m, 600m), (lot.Lot, lot.Qte, lot.Valeur));
    }
}
