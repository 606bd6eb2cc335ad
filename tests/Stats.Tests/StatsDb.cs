using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Models;

namespace Stats.Tests;

/// <summary>
/// Une base PostgreSQL jetable (nom unique) sur le serveur de DALVONO_PG_CONN, au schéma du
/// modèle du programme (les migrations, une fois la chaîne complète).
/// </summary>
public sealed class StatsDb : IAsyncLifetime
{
    private readonly string _nom = "stats_" + Guid.NewGuid().ToString("N");
    private string _admin = "";

    public string Connexion { get; private set; } = "";

    public Func<AppDbContext> Factory => () => new AppDbContext(
        new DbContextOptionsBuilder<AppDbContext>().UseNpgsql(Connexion).Options);

    public async Task InitializeAsync()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        _admin = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
                 ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";
        await using (var c = new NpgsqlConnection(_admin))
        {
            await c.OpenAsync();
            await using var cmd = new NpgsqlCommand($"CREATE DATABASE \"{_nom}\"", c);
            await cmd.ExecuteNonQueryAsync();
        }
        Connexion = new NpgsqlConnectionStringBuilder(_admin) { Database = _nom, Pooling = false }.ConnectionString;
        using var ctx = Factory();
        await ctx.Database.EnsureCreatedAsync(); // interim: the migration chain does not run through yet (schema "system")
    }

    public async Task DisposeAsync()
    {
        await using var c = new NpgsqlConnection(_admin);
        await c.OpenAsync();
        await using var cmd = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_nom}\" WITH (FORCE)", c);
        await cmd.ExecuteNonQueryAsync();
    }
}
