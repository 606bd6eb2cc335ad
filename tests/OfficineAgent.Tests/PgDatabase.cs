using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;

namespace OfficineAgent.Tests;

/// <summary>
/// A throw-away PostgreSQL database per test class, built by the program's migrations, on
/// the server named by DALVONO_PG_CONN; one media database for the whole run (its connection is
/// process-wide: DALVONO_PG_MEDIA_CONN).
/// </summary>
public sealed class PgDatabase : IAsyncLifetime
{
    private static readonly string Serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
        ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";
    private static readonly SemaphoreSlim Verrou = new(1, 1);
    private static string? _media;

    public string ConnectionString { get; private set; } = "";
    private string _nom = "";

    public async Task InitializeAsync()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        await MediaAsync();
        _nom = "agent_" + Guid.NewGuid().ToString("N")[..12];
        ConnectionString = Sur(_nom);
        await using var db = Contexte();
        await db.Database.MigrateAsync();
    }

    private static string Sur(string base_) => new NpgsqlConnectionStringBuilder(Serveur) { Database = base_ }.ConnectionString;

    private static async Task MediaAsync()
    {
        await Verrou.WaitAsync();
        try
        {
            if (_media != null) return;
            _media = "agent_media_" + Guid.NewGuid().ToString("N")[..8];
            Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", Sur(_media));
            await using var media = new MediaDbContext();
            await media.Database.EnsureCreatedAsync();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Supprimer(_media).GetAwaiter().GetResult();
        }
        finally { Verrou.Release(); }
    }

    /// <summary>
    /// The program's context on this database. AppDbContext reads only DALVONO_PG_CONN (process
    /// wide), so the options are given here as OnConfiguring would build them.
    /// </summary>
    public AppDbContext Contexte() => new(new DbContextOptionsBuilder<AppDbContext>()
        .UseNpgsql(ConnectionString, o => o.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery))
        .ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning))
        .AddInterceptors(new DalvoNo.Infrastructure.Database.NpgsqlCaseInsensitiveLikeInterceptor())
        .Options);

    public Func<DbContext> Fabrique => Contexte;

    public Task DisposeAsync() => Supprimer(_nom);

    private static async Task Supprimer(string base_)
    {
        NpgsqlConnection.ClearAllPools();
        await using var cnx = new NpgsqlConnection(Serveur);
        await cnx.OpenAsync();
        await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{base_}\" WITH (FORCE)", cnx);
        await cmd.ExecuteNonQueryAsync();
    }
}
