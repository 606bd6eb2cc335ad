using System.Linq.Expressions;
using DalvoNo.Models;
using DalvoNo.Modules.Clients;

namespace People.Tests;

/// <summary>La liste des clients se cherche par son panneau de critères (ClientsFixedCriterionDefinitionFactory).</summary>
public class RechercheClientsTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    // The list hands its page to the grid on the WPF dispatcher (EntityViewModel.LoadPagePKables): here the
    // page is read by the same repository call, with the query the view model set.
    private sealed class Liste(ClientsRepository r, PgDatabase db) : ClientsViewModel(r, null!, null!, null!, null!, null!, db.Fabrique, null!)
    {
        protected override Task LoadPagePKables<TResult>(Expression<Func<ClientSet, TResult>> s, int i, Expression<Func<ClientSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    [Fact]
    public async Task Un_nom_tape_dans_la_recherche_ne_laisse_que_ses_clients()
    {
        var benali = await Donnees.ClientAsync(db, "BENALI", "Karim");
        var saidi = await Donnees.ClientAsync(db, "SAIDI", "Lina");
        var clients = new ClientsRepository(db.Fabrique);
        var vm = new Liste(clients, db);
        vm.OnNavigatedTo(null!); // the tab opens on every customer

        // "BEN" typed in the Nom box of the panel, then Return (its SearchThisCriterionCommand).
        var nom = vm.SearchViewModel.SearchCriteria.Single(c => c.SelectedProperty?.FullPath == nameof(ClientSet.Nom));
        nom.SearchValue = "BEN";
        Assert.True(nom.SearchThisCriterionCommand.CanExecute(null));
        nom.SearchThisCriterionCommand.Execute(null);

        var page = await clients.GetOffsetPaginatedIPKablesAsync(vm.Projector, vm.Predicate, vm.RefreshOrder, vm.PageSize, vm.PageIndex, null, false, vm.Includs);
        Assert.Contains(page, l => l.Id == benali.Id);
        Assert.DoesNotContain(page, l => l.Id == saidi.Id);
    }
}
