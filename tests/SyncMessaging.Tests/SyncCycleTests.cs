/*
 * Runs an in-process sync server and drives the library's SyncManager against a fresh PostgreSQL
 * database, checking two full cycles end to end. The test seeds and changes server rows through
 * the /admin HTTP endpoints, then each Cycle opens a new scope and context and syncs Fabricant
 * before Parapharmacie. Between cycles it reads SyncMetadata to see whether each entity's
 * watermark was stored. Other tests check that the metadata table can be added to an existing
 * database, and how SyncErrorClassifier sorts exceptions.
 */
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sync.Library.Extensions;
using Sync.Library.Interfaces;
using Sync.Library.Models;
using Sync.Library.Services;
using SyncServer;

namespace SyncMessaging.Tests;

/// <summary>
/// Parent entity; besides Id and Nom it carries the LastModified, IsDeleted, Version and IsSync
/// fields that ISyncEntity requires.
/// </summary>
public class Fabricant : ISyncEntity<int>
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    public DateTime LastModified { get; set; }
    public bool IsDeleted { get; set; }
    public long Version { get; set; }
    public bool IsSync { get; set; }
}

public class Parapharmacie : ISyncEntity<int>
{
    public int Id { get; set; }
    public string Nom { get; set; } = "";
    /// <summary>
    /// May point at a manufacturer the client does not hold yet; row 11 names Fabricant 3 before
    /// the server has it.
    /// </summary>
    public int FabricantId { get; set; }
    public Fabricant? Fabricant { get; set; }
    public DateTime LastModified { get; set; }
    public bool IsDeleted { get; set; }
    public long Version { get; set; }
    public bool IsSync { get; set; }
}

/// <summary>
/// Each instance opens its own connection from the given string, so the test can make short-lived
/// contexts on one database.
/// </summary>
public class CatalogueContext(string connection) : DbContext
{
    public DbSet<Fabricant> Fabricants => Set<Fabricant>();
    public DbSet<Parapharmacie> Parapharmacies => Set<Parapharmacie>();
    protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseNpgsql(connection);
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Adds SyncMetadata to the model, which the tests later query for watermarks.
        modelBuilder.ConfigureSyncMetadata();
        // Ids arrive from the server, so the database must keep them as sent rather than generate
        // its own.
        modelBuilder.Entity<Fabricant>().Property(f => f.Id).ValueGeneratedNever();
        modelBuilder.Entity<Parapharmacie>().Property(p => p.Id).ValueGeneratedNever();
    }
}

public class SyncCycleTests
{
    [Fact]
    public async Task Un_cycle_insere_modifie_supprime_reporte_les_orphelins_et_avance_le_watermark()
    {
        // Port 0 lets the operating system pick a free port, and server.Urls reports the bound
        // address. The Warning log level keeps test output short.
        await using var server = SyncServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        var url = server.Urls.First();
        using var admin = new HttpClient { BaseAddress = new Uri(url) };
        async Task Put(string entity, int id, object row) => (await admin.PutAsJsonAsync($"/admin/{entity}/{id}", row)).EnsureSuccessStatusCode();

        await Put("Fabricant", 1, new { nom = "Saidal" });
        await Put("Fabricant", 2, new { nom = "Biopharm" });
        await Put("Parapharmacie", 10, new { nom = "Crème solaire", fabricantId = 1 });
        await Put("Parapharmacie", 11, new { nom = "Gel douche", fabricantId = 3 }); // parent not served yet

        using var services = new ServiceCollection().AddLogging()
            .AddSyncLibrary(o =>
            {
                o.ApiUrl = url; o.ClientId = "poste-1"; o.Username = "sync"; o.Password = "sync";
                o.BatchSize = 1; // one row per page, so paging is walked
            })
            .BuildServiceProvider();
        // Gives each test run its own database, created here and dropped in the finally block.
        var conn = PgDatabase.NewConnectionString();
        await using (var setup = new CatalogueContext(conn))
            await setup.Database.EnsureCreatedAsync();
        try
        {
            // Uses a new DI scope and a new context on every call, so no tracked entity carries
            // over from one cycle to the next.
            async Task<Dictionary<Type, SyncResult>> Cycle()
            {
                using var scope = services.CreateScope();
                await using var db = new CatalogueContext(conn);
                return await scope.ServiceProvider.GetRequiredService<SyncManager>()
                    .SyncMultipleAsync(db, typeof(Fabricant), typeof(Parapharmacie));
            }
            // Reads the LastSyncTime stored for this entity's full type name and client "poste-1".
            // It returns null while no metadata row exists.
            DateTime? Watermark<T>()
            {
                using var db = new CatalogueContext(conn);
                return db.Set<SyncMetadata>().SingleOrDefault(m => m.EntityType == typeof(T).FullName && m.ClientId == "poste-1")?.LastSyncTime;
            }

            // the server clock is the HTTP Date header: whole seconds, refreshed by Kestrel once a second
            var avant = DateTime.UtcNow.AddSeconds(-2);
            var premier = await Cycle();
            Assert.All(premier.Values, r => Assert.True(r.Success, r.ErrorMessage));
            await using (var db = new CatalogueContext(conn))
            {
                Assert.Equal(["Saidal", "Biopharm"], db.Fabricants.OrderBy(f => f.Id).Select(f => f.Nom).ToList());
                Assert.Equal([10], db.Parapharmacies.Select(p => p.Id).ToList()); // 11 waits for its parent
            }
            var watermarkFabricant = Watermark<Fabricant>();
            Assert.NotNull(watermarkFabricant);
            // the server's clock less the default 10-minute overlap
            Assert.InRange(watermarkFabricant.Value.ToUniversalTime(), avant.AddMinutes(-10), DateTime.UtcNow.AddMinutes(-10));
            Assert.Null(Watermark<Parapharmacie>()); // held back: a row was deferred

            // Between the cycles the server sees an update, a delete and the missing parent 3.
            await Put("Fabricant", 1, new { nom = "Saidal Groupe" });
            (await admin.DeleteAsync("/admin/Fabricant/2")).EnsureSuccessStatusCode();
            await Put("Fabricant", 3, new { nom = "Hikma" });

            var second = await Cycle();
            Assert.All(second.Values, r => Assert.True(r.Success, r.ErrorMessage));
            await using (var db = new CatalogueContext(conn))
            {
                var fabricants = db.Fabricants.OrderBy(f => f.Id).ToList();
                Assert.Equal(["Saidal Groupe", "Biopharm", "Hikma"], fabricants.Select(f => f.Nom));
                // The test expects the deleted manufacturer 2 to stay in the table with IsDeleted
                // set, not to be removed.
                Assert.Equal([false, true, false], fabricants.Select(f => f.IsDeleted));
                // Fabricant 1 was written twice on the server, so the test expects its Version to
                // be 2.
                Assert.Equal(2, fabricants[0].Version);
                // Row 11 now lands because its parent 3 arrived earlier in the same cycle.
                Assert.Equal([10, 11], db.Parapharmacies.OrderBy(p => p.Id).Select(p => p.Id).ToList());
            }
            Assert.NotNull(Watermark<Parapharmacie>());
            // The test expects the watermark never to move backwards.
            Assert.True(Watermark<Fabricant>() >= watermarkFabricant);
        }
        finally
        {
            await using var db = new CatalogueContext(conn);
            await db.Database.EnsureDeletedAsync();
        }
    }

    [Fact]
    public async Task La_table_des_metadonnees_est_creee_dans_une_base_existante()
    {
        var conn = PgDatabase.NewConnectionString();
        await using (var setup = new CatalogueContext(conn))
        {
            await setup.Database.EnsureCreatedAsync();
            // Dropping the table leaves a database with other tables but no metadata, which
            // EnsureSyncMetadataAsync must then fill in.
            await setup.Database.ExecuteSqlRawAsync("DROP TABLE \"SyncMetadata\"");
        }
        try
        {
            await using (var db = new CatalogueContext(conn))
                await db.EnsureSyncMetadataAsync();
            await using (var db = new CatalogueContext(conn))
            {
                db.Set<SyncMetadata>().Add(new SyncMetadata { Id = Guid.NewGuid(), EntityType = "Fabricant", ClientId = "poste-1" });
                await db.SaveChangesAsync();
                Assert.Equal(1, await db.Set<SyncMetadata>().CountAsync());
            }
        }
        finally
        {
            await using var db = new CatalogueContext(conn);
            await db.Database.EnsureDeletedAsync();
        }
    }

    [Fact]
    public void Le_classeur_trie_les_erreurs()
    {
        // Two of the expected kinds depend on whether this machine reports a network, so the test
        // passes both online and offline.
        var reseau = NetworkInterface.GetIsNetworkAvailable();
        Assert.Equal(SyncErrorKind.None, SyncErrorClassifier.Classify(null));
        // A refused connection blames the server whatever the local network, found under the wrapper.
        Assert.Equal(SyncErrorKind.ServerUnreachable,
            SyncErrorClassifier.Classify(new HttpRequestException("échec", new SocketException((int)SocketError.ConnectionRefused))));
        // A name resolution failure is expected to be ServerUnreachable when a network is present,
        // and NoConnection otherwise.
        Assert.Equal(reseau ? SyncErrorKind.ServerUnreachable : SyncErrorKind.NoConnection,
            SyncErrorClassifier.Classify(new HttpRequestException(HttpRequestError.NameResolutionError)));
        Assert.Equal(reseau ? SyncErrorKind.Other : SyncErrorKind.NoConnection,
            SyncErrorClassifier.Classify(new InvalidOperationException("données invalides")));
    }
}
