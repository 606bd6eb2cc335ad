using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Models;

namespace Produits.Tests;

/// <summary>
/// One throw-away PostgreSQL database for the database tests of this project (they run one after
/// another in the "pg" collection), on the server named by DALVONO_PG_CONN. Interim: the schema
/// is created from the model (EnsureCreated) while the migration chain does not apply yet here
/// (InitialPostgres stops on the "system" schema). AppDbContext reads DALVONO_PG_CONN itself, so the variable is pointed at
/// the new database for the run.
/// </summary>
public sealed class PgDatabase : IAsyncLifetime
{
    private readonly string _serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
        ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";
    private readonly string _nom = "produits_" + Guid.NewGuid().ToString("N")[..12];

    public async Task InitializeAsync()
    {
        await ExecuterAsync($"CREATE DATABASE \"{_nom}\"");
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN",
            new NpgsqlConnectionStringBuilder(_serveur) { Database = _nom }.ConnectionString);
        await using var db = new AppDbContext();
        await db.Database.EnsureCreatedAsync();
    }

    public Func<DbContext> Fabrique => () => new AppDbContext();

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", _serveur);
        NpgsqlConnection.ClearAllPools();
        await ExecuterAsync($"DROP DATABASE IF EXISTS \"{_nom}\" WITH (FORCE)");
    }

    private async Task ExecuterAsync(string sql)
    {
        await using var cnx = new NpgsqlConnection(_serveur);
        await cnx.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, cnx);
        await cmd.ExecuteNonQueryAsync();
    }
}

[CollectionDefinition("pg")]
public sealed class PgCollection : ICollectionFixture<PgDatabase>;
