using System.Linq.Expressions;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Clients.Commandes;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes;

namespace People.Tests;

/// <summary>Customer orders journal: two orders saved through the repository the counter sale's order dialog saves with
/// (blank texts as "": the columns are NOT NULL), then loaded by the journal's Actualiser.</summary>
public class CommandesClientsJournalTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    // The journal hands its page to the grid on the WPF dispatcher (EntityViewModel.LoadPagePKables): here the
    // page is read by the same repository call, with the query the view model set.
    private sealed class Journal(Repository<CommandeClientSet> r, PgDatabase db) : CommandeClientJournalViewModel(r, new CommandeRepository(db.Fabrique))
    {
        protected override Task LoadPagePKables<TResult>(Expression<Func<CommandeClientSet, TResult>> s, int i, Expression<Func<CommandeClientSet, bool>> p, List<object> a = null, string o = "", params string[] n) => Task.CompletedTask;
    }

    [Fact]
    public async Task Le_journal_charge_les_commandes_les_plus_recentes_en_tete()
    {
        var client = await Donnees.ClientAsync(db);
        var produit = new ProduitSet { Id = Guid.NewGuid(), NomCommercial = "AUGMENTIN 1G", Description = "", CodeBarre = "AUG1" };
        await using (var ctx = db.Contexte())
        {
            ctx.Add(produit);
            await ctx.SaveChangesAsync();
        }
        var repo = new Repository<CommandeClientSet>(db.Fabrique);
        await repo.AddAsync(new CommandeClientSet { ProduitId = produit.Id, Qte = 2, ClientSetId = client.Id, NomClient = "", Telephone = "", Commentaire = "", DateDemande = DateTime.Now, Statut = StatutCommandeClient.EnAttente });
        await repo.AddAsync(new CommandeClientSet { ProduitId = produit.Id, Qte = 1, NomClient = "Mme HADDAD", Telephone = "0550", Commentaire = "", DateDemande = DateTime.Now, Statut = StatutCommandeClient.EnAttente });
        var vm = new Journal(repo, db);

        vm.RefreshCommand.Execute();

        var lignes = (await repo.GetOffsetPaginatedIPKablesAsync(vm.CurrentProjector, vm.Predicate, vm.RefreshOrder, 0, 0)).Cast<CommandeClientJournalEntry>().ToList();
        Assert.Equal(["Mme HADDAD", "BENALI Karim"], lignes.Select(l => l.NomClient));
        Assert.Equal([1m, 2m], lignes.Select(l => l.Qte));
        Assert.All(lignes, l => Assert.Equal(("AUGMENTIN 1G", StatutCommandeClient.EnAttente, "Admin"), (l.NomProduit, l.Statut, l.CreeParAffichage)));
    }
}
