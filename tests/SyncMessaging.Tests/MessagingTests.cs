/*
 * Tests the messaging queue and the update-offset stores, each against a PostgreSQL database
 * created for that test and deleted afterwards. MessagingContext maps the messaging entities for
 * Npgsql, FournisseurTest is a provider that throws while offline and records what it sends, and
 * Reglages supplies settings. MessagingManager queues a message it cannot send and replays it on
 * SyncPendingMessagesAsync. EfOffsetStore keeps the last update id in the database, while
 * FileOffsetStore keeps it in a file.
 */
using DalvoNo.Messaging.Core;
using DalvoNo.Messaging.Core.Entities;
using DalvoNo.Messaging.Core.Interfaces;
using DalvoNo.Messaging.Persistance.Configurations;
using DalvoNo.Messaging.Persistence;
using DalvoNo.Messaging.Providers;
using Microsoft.EntityFrameworkCore;

namespace SyncMessaging.Tests;

public class MessagingContext(string connection) : DbContext
{
    /// <summary>
    /// Each context opens on the connection string it was built with, so the factory below makes
    /// every context on the same test database.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseNpgsql(connection);
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyMessagingConfiguration();
        // GETDATE() → now() for PostgreSQL, as DalvoNo's AppDbContext does.
        foreach (var p in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties()))
            if (p.GetDefaultValueSql() == "GETDATE()")
                p.SetDefaultValueSql("now()");
    }
}

/// <summary>A provider that fails while Hors is set, and records what it sent.</summary>
public class FournisseurTest : INotificationProvider
{
    /// <summary>
    /// The provider starts offline, so the first send in a test fails until Hors is set to false.
    /// </summary>
    public bool Hors { get; set; } = true;
    public List<MessageRequest> Envoyes { get; } = [];
    public string Name => "Test";
    public Task SendMessageAsync(MessageRequest request)
    {
        if (Hors)
            throw new HttpRequestException("hors ligne");
        // Only successful sends are recorded, so Envoyes shows exactly what left the queue.
        Envoyes.Add(request);
        return Task.CompletedTask;
    }
    public Task<List<ReceivedMessage>> PollMessagesAsync() => Task.FromResult(new List<ReceivedMessage>());
}

public class Reglages : IMessagingSettings
{
    public string PreferredMessagingProvider { get; set; } = "Telegram";
    public string TelegramToken { get; set; } = "";
    public string DiscordToken { get; set; } = "";
    /// <summary>
    /// MaxRetries is 3; the queue test makes only one failed sync.
    /// </summary>
    public int MaxRetries { get; set; } = 3;
}

public class MessagingTests
{
    /// <summary>
    /// Each call creates a new database from a fresh connection string and builds its schema. It
    /// hands the test a factory of new contexts, then deletes the database in finally, even when
    /// the test fails.
    /// </summary>
    private static async Task WithDatabase(Func<Func<DbContext>, Task> test)
    {
        var conn = PgDatabase.NewConnectionString();
        await using (var db = new MessagingContext(conn))
            await db.Database.EnsureCreatedAsync();
        try { await test(() => new MessagingContext(conn)); }
        finally
        {
            await using var db = new MessagingContext(conn);
            await db.Database.EnsureDeletedAsync();
        }
    }

    [Fact]
    public Task Un_message_non_envoye_reste_en_file_puis_est_rejoue() => WithDatabase(async factory =>
    {
        var fournisseur = new FournisseurTest();
        var manager = new MessagingManager(fournisseur, factory, new Reglages());

        // The provider is offline, so the message is queued instead of sent.
        await manager.SendSecureAsync(new MessageRequest { TargetId = "4242", Text = "Commande prête" });
        await manager.SyncPendingMessagesAsync(); // still offline: kept, one failure counted
        using (var db = factory())
        {
            var file = db.Set<OutgoingMessage>().ToList();
            Assert.Equal(("4242", "Commande prête", 1), (file.Single().TargetId, file.Single().Content, file.Single().RetryCount));
        }

        fournisseur.Hors = false;
        // Back online, the sync sends the queued message and removes it from the queue.
        await manager.SyncPendingMessagesAsync();
        Assert.Equal(("4242", "Commande prête"), (fournisseur.Envoyes.Single().TargetId, fournisseur.Envoyes.Single().Text));
        using (var db = factory())
            Assert.Empty(db.Set<OutgoingMessage>());
    });

    [Fact]
    public Task Une_photo_sans_texte_non_envoyee_reste_en_file() => WithDatabase(async factory =>
    {
        await new MessagingManager(new FournisseurTest(), factory, new Reglages())
            .SendSecureAsync(new MessageRequest { TargetId = "4242", FilePath = "qr.png" });
        using var db = factory();
        Assert.Equal("qr.png", db.Set<OutgoingMessage>().Single().FilePath);
    });

    [Fact]
    public Task EfOffsetStore_garde_le_dernier_update() => WithDatabase(factory =>
    {
        // Each call uses a new store, so values survive only through the database; an empty table
        // reads as 0.
        Assert.Equal(0, new EfOffsetStore(factory).GetLastUpdateId());
        new EfOffsetStore(factory).SaveLastUpdateId(41);
        // 5,000,000,000 is above int.MaxValue, so this checks that the id is kept as a 64-bit
        // value. Saving twice still leaves only one MessagingConfig row.
        new EfOffsetStore(factory).SaveLastUpdateId(5_000_000_000);
        Assert.Equal(5_000_000_000, new EfOffsetStore(factory).GetLastUpdateId());
        using var db = factory();
        Assert.Single(db.Set<MessagingConfig>());
        return Task.CompletedTask;
    });

    [Fact]
    public void FileOffsetStore_garde_le_dernier_update()
    {
        var fichier = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telegram_offset.txt");
        // The offset file in the app base directory is removed before and after the test, so the
        // first read finds no file and returns 0, and nothing carries over between runs.
        File.Delete(fichier);
        try
        {
            Assert.Equal(0, new FileOffsetStore().GetLastUpdateId());
            new FileOffsetStore().SaveLastUpdateId(987654321);
            Assert.Equal(987654321, new FileOffsetStore().GetLastUpdateId());
        }
        finally { File.Delete(fichier); }
    }
}
