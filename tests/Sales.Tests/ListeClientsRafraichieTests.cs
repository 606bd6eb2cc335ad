using System.Windows.Input;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Models;
using DalvoNo.Modules.Clients;
using Microsoft.Extensions.Caching.Memory;

namespace Sales.Tests;

/// <summary>
/// The counter sale's customer list, built by ForeignKeyLoaderFactory as VenteLibreViewModel builds
/// it over the program's cache service, and refreshed by the command that SpAutoCompleteBox's ⟳
/// finds for it through LookupRefreshRegistry (the resolver App sets at start).
/// </summary>
[Collection(CollectionVentes.Nom)]
public class ListeClientsRafraichieTests(BaseDeVentes b)
{
    [Fact]
    public async Task Un_client_cree_apres_le_chargement_de_la_liste_y_figure_apres_son_actualisation()
    {
        using var clients = new ClientsRepository(b.Fabrique);
        var ancien = await clients.AddAsync(new ClientSet { Nom = "AMRANI", Prenom = "Sofiane" });
        var cache = new ForeignKeyCacheService(new MemoryCache(new MemoryCacheOptions()), b.Fabrique, new CacheSignalManager());
        var chargeur = ForeignKeyLoaderFactory.CreateActiveFromSource<ClientSet>(
                cache,
                p => p.Nom + " " + p.Prenom + "",
                shape: iQueriable => iQueriable.OrderBy(p => p.Nom));
        var liste = chargeur.Collection;
        await chargeur.EnsureLoadedAsync();
        Assert.Contains(liste, c => c.Id == ancien.Id);

        // Created in "Liste des clients" while the sale's list is loaded and cached.
        var nouveau = await clients.AddAsync(new ClientSet { Nom = "ZERROUKI", Prenom = "Nadia" });
        Assert.DoesNotContain(liste, c => c.Id == nouveau.Id);

        // What the ⟳ button does: the command found for the displayed list, run when it can.
        var actualiser = LookupRefreshRegistry.Resolve(liste);
        Assert.NotNull(actualiser);
        await ExecuterAsync(actualiser);

        Assert.Contains(liste, c => c.Id == nouveau.Id && c.Value == "ZERROUKI Nadia");
        Assert.Contains(liste, c => c.Id == ancien.Id);
    }

    [Fact]
    public async Task Deux_listes_des_memes_clients_aux_filtres_differents_ne_partagent_pas_le_cache()
    {
        using var clients = new ClientsRepository(b.Fabrique);
        var sansNss = await clients.AddAsync(new ClientSet { Nom = "HAMIDI", Prenom = "Lina" });
        var assure = await clients.AddAsync(new ClientSet { Nom = "HAMIDI", Prenom = "Karim", NSS = "8" + Random.Shared.Next(100000), Rang = "00" });
        var cache = new ForeignKeyCacheService(new MemoryCache(new MemoryCacheOptions()), b.Fabrique, new CacheSignalManager());

        // Every customer, then only the insured ones, as the notification settings list them.
        var tous = await cache.GetLookupListAsync<ClientSet>(c => c.Nom);
        var assures = await cache.GetLookupListAsync<ClientSet>(c => c.Nom, q => q.Where(c => c.NSS != null && c.NSS != ""));
        Assert.Contains(tous, c => c.Id == sansNss.Id);
        Assert.Contains(assures, c => c.Id == assure.Id);
        Assert.DoesNotContain(assures, c => c.Id == sansNss.Id);

        // The same through the lists keyed by a type of the caller's choice.
        var tousParCle = await cache.GetLookupListAsync<ClientSet, int>(c => c.Nom);
        var assuresParCle = await cache.GetLookupListAsync<ClientSet, int>(c => c.Nom, q => q.Where(c => c.NSS != null && c.NSS != ""));
        Assert.Contains(tousParCle, c => c.Id == sansNss.Id);
        Assert.Contains(assuresParCle, c => c.Id == assure.Id);
        Assert.DoesNotContain(assuresParCle, c => c.Id == sansNss.Id);
    }

    /// <summary>Runs the command and waits until it can run again (its run has ended).</summary>
    private static async Task ExecuterAsync(ICommand commande)
    {
        var fin = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler? termine = null;
        termine = (_, _) => { if (commande.CanExecute(null)) fin.TrySetResult(); };
        commande.CanExecuteChanged += termine;
        Assert.True(commande.CanExecute(null));
        commande.Execute(null);
        await fin.Task.WaitAsync(TimeSpan.FromSeconds(30));
        commande.CanExecuteChanged -= termine;
    }
}
