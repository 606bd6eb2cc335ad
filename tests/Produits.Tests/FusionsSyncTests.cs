/*
 * Starts the sync server in-process on a free local port and seeds products in the shared Postgres
 * fixture. Rows are published through the server's admin endpoint. A SyncCoordinator resolved from
 * the startup registrations then pulls them through a generic host that carries the sync library
 * and a scoped AppDbContext. The first test runs the pull twice on demand, showing that a merge
 * moves the duplicate's lot and is recorded once. The second test starts the host and polls until
 * its own cycle has brought in both a catalogue row and a merge.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Prism.Ioc;
using Prism.Unity;
using Sync.Library.Extensions;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Models.SyncMirror;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Sync;
using DalvoNo.Setup;
using SyncServer;

namespace Produits.Tests;

/// <summary>
/// Catalogue sync: a product merge pulled from the sync server (stand-in) by the coordinator the start
/// registers, attached to a sync host built as App builds it, moves the duplicate's lots to the kept product.
/// </summary>
[Collection("pg")]
public class FusionsSyncTests(PgDatabase pg)
{
    [Fact]
    public async Task Une_fusion_tiree_rattache_les_lots_du_doublon_au_produit_garde_une_seule_fois()
    {
        // Port 0 lets the system choose a free port, and the real address is read from Urls after
        // the start.
        await using var serveur = SyncServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await serveur.StartAsync();
        var url = serveur.Urls.First();

        // Two products with near-identical names. Only the duplicate gets a lot.
        var (garde, doublon) = (Produit("DOLIPRANE 1G"), Produit("DOLIPRANE 1 G"));
        var entree = new EntreeRegularisationSet { DateEntree = DateTime.Today, Motif = "Reprise", Observation = "" };
        await using (var ctx = pg.Fabrique())
        {
            var depot = new DepotSet { Designation = "Pharmacie", Actif = true, IsPrincipale = true };
            ctx.AddRange(depot, garde, doublon, entree);
            await ctx.SaveChangesAsync();
            ctx.Add(new LigneEntreeSet { EntreeId = entree.Id, ProduitId = doublon.Id, DepotSetId = depot.Id, Lot = "L1", Qte = 5m, QteStock = 5m, CodeBarre = "LOT-F1", Observation = "" });
            await ctx.SaveChangesAsync();
        }
        using var admin = new HttpClient { BaseAddress = new Uri(url) };
        (await admin.PutAsJsonAsync($"/admin/ProduitMergeSet/{Guid.NewGuid()}",
            new { loserProduitId = doublon.Id, winnerProduitId = garde.Id, mergedAtUtc = DateTime.UtcNow })).EnsureSuccessStatusCode();

        var (host, coordinateur) = HoteRattache(url);
        using var _ = host;

        // State is read through a new AppDbContext, the same type the host registers as its
        // DbContext. The tuple holds the lot's product Ids, the loser's deleted and active flags,
        // and the number of applied-merge rows.
        async Task<object> Etat()
        {
            await using var ctx = new AppDbContext();
            var lots = await ctx.Set<LigneEntreeSet>().Where(l => l.EntreeId == entree.Id).Select(l => l.ProduitId).ToListAsync();
            var perdant = await ctx.Set<ProduitSet>().Where(p => p.Id == doublon.Id).Select(p => new { p.IsDeleted, p.Actif }).SingleAsync();
            return (string.Join(",", lots), perdant.IsDeleted, perdant.Actif, await ctx.Set<ProduitMergeApplied>().CountAsync());
        }
        // SyncNowAsync returns a success flag per synced type, and the flag for ProduitMergeSet
        // must be true.
        Assert.True((await coordinateur.SyncNowAsync(typeof(ProduitMergeSet)))[typeof(ProduitMergeSet)]);
        var apres = await Etat();
        // After the pull, the lot belongs to the kept product, the loser is deleted and inactive,
        // and one merge is recorded as applied.
        Assert.Equal((garde.Id.ToString(), true, false, 1), apres);

        // A second pull must leave the snapshot unchanged, so the merge is neither reapplied nor
        // recorded twice.
        Assert.True((await coordinateur.SyncNowAsync(typeof(ProduitMergeSet)))[typeof(ProduitMergeSet)]);
        Assert.Equal(apres, await Etat());
    }

    /// <summary>Without SyncNowAsync: the host's periodic cycle pulls a catalogue row and applies the merge it pulls.</summary>
    [Fact]
    public async Task Un_cycle_periodique_tire_le_catalogue_et_applique_les_fusions()
    {
        await using var serveur = SyncServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await serveur.StartAsync();
        var url = serveur.Urls.First();
        // The manufacturer Id is random so repeated runs do not collide. The merge's loser is a
        // new Guid with no local product.
        var (garde, fabricant, fusion) = (Produit("SPASFON 80MG"), Random.Shared.Next(100_000, int.MaxValue), Guid.NewGuid());
        await using (var ctx = pg.Fabrique()) { ctx.Add(garde); await ctx.SaveChangesAsync(); }
        using var admin = new HttpClient { BaseAddress = new Uri(url) };
        (await admin.PutAsJsonAsync($"/admin/Fabricant/{fabricant}", new { nom = "Sanofi", pays = "DZ" })).EnsureSuccessStatusCode();
        (await admin.PutAsJsonAsync($"/admin/ProduitMergeSet/{fusion}",
            new { loserProduitId = Guid.NewGuid(), winnerProduitId = garde.Id, mergedAtUtc = DateTime.UtcNow })).EnsureSuccessStatusCode();

        // Only the host is kept. The coordinator stays attached to its services all the same.
        using var host = HoteRattache(url).Hote;
        await host.StartAsync();
        async Task<(string?, bool)> Etat()
        {
            await using var ctx = new AppDbContext();
            return (await ctx.Set<Fabricant>().Where(f => f.Id == fabricant).Select(f => f.Nom).SingleOrDefaultAsync(),
                await ctx.Set<ProduitMergeApplied>().AnyAsync(a => a.MergeId == fusion));
        }
        // Polls up to 60 times at 500 ms, about 30 seconds, until both rows have arrived.
        for (var i = 0; i < 60 && await Etat() != ("Sanofi", true); i++) await Task.Delay(500);
        Assert.Equal(("Sanofi", true), await Etat());
    }

    // Sync host built as App builds it, and the coordinator the start registers, attached to it.
    private static (IHost Hote, SyncCoordinator Coordinateur) HoteRattache(string url)
    {
        var host = Host.CreateDefaultBuilder().ConfigureServices(services =>
        {
            // The sync library points at the test server with the "sync" credentials it accepts.
            services.AddSyncLibrary(o => { o.ApiUrl = url; o.Username = "sync"; o.Password = "sync"; });
            services.AddScoped<DbContext>(_ => new AppDbContext());
        }).Build();
        var conteneur = new UnityContainerExtension();
        InscriptionsDemarrage.Enregistrer(conteneur, new ApplicationSettings());
        // The role provider is needed by the contexts' audit interceptor.
        conteneur.RegisterSingleton<ISecurityRoleProvider, EmployeRoleProvider>(); // as EmployesModule.RegisterTypes does
        var coordinateur = conteneur.Resolve<SyncCoordinator>();
        // Attach gives the coordinator the host's service provider, which it uses to run pulls.
        coordinateur.Attach(host.Services);
        return (host, coordinateur);
    }

    /// <summary>
    /// The random 13-character barcode keeps each product distinct in the shared database.
    /// </summary>
    private static ProduitSet Produit(string nom) => new()
    {
        Id = Guid.NewGuid(), NomCommercial = nom, Description = "", CodeBarre = Guid.NewGuid().ToString("N")[..13], Actif = true,
    };
}
