using System.Linq.Expressions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Modules.Produits.Services;

namespace Produits.Tests;

/// <summary>
/// The services catalogue: a service saved as Valider saves a new one (ValiderNouveau → Repository.AddAsync), then listed
/// by the catalogue's query. Its Nouveau and Valider commands, and the page's hand-over to the grid, run on WPF.
/// </summary>
[Collection("pg")]
public class ServicesTests(PgDatabase pg)
{
    private sealed class Catalogue(Repository<ServicePharmacieSet> r, PgDatabase pg) : ServicesViewModel(r, new SearchViewModel<ServicePharmacieSet>(pg.Fabrique))
    {
        protected override Task LoadPagePKables<TResult>(Expression<Func<ServicePharmacieSet, TResult>> s, int i, Expression<Func<ServicePharmacieSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    [Fact]
    public async Task Un_service_cree_se_liste_au_catalogue()
    {
        var repo = new Repository<ServicePharmacieSet>(pg.Fabrique);
        var vm = new Catalogue(repo, pg);
        var nom = "Prise de tension " + Guid.NewGuid().ToString("N")[..6];

        var cree = await repo.AddAsync(new ServicePharmacieSet { Nom = nom, Description = "Au comptoir", Prix = 200m });

        var rows = await repo.GetOffsetPaginatedIPKablesAsync(vm.CurrentProjector, vm.Predicate, vm.RefreshOrder, 0, 0);
        var service = (ServicePharmacieDto)Assert.Single(rows, r => r.Id == cree.Id);
        Assert.Equal((nom, "Au comptoir", 200m), (service.Nom, service.Description, service.Prix));
    }
}
