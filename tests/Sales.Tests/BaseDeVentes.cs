using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Sales.Tests;

/// <summary>
/// One fresh PostgreSQL database for the sales tests, built by the program's own migrations on the
/// server named by DALVONO_PG_CONN (whose role may create databases). AppDbContext reads its
/// connection from that variable, so the variable points at the new database while the tests run.
/// </summary>
public sealed class BaseDeVentes : IDisposable
{
    private readonly string _admin;
    private readonly string _nom = "dalvono_ventes_" + Guid.NewGuid().ToString("N")[..12];

    public BaseDeVentes()
    {
        _admin = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
                 ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";
        Executer($"CREATE DATABASE \"{_nom}\"");
        Executer($"CREATE DATABASE \"{_nom}_media\"");
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", Vers(_nom));
        Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", Vers(_nom + "_media"));
        using var db = new AppDbContext();
        db.Database.Migrate();
        using var media = new DalvoNo.Infrastructure.Media.MediaDbContext();
        media.Database.Migrate();
    }

    private string Vers(string base_) =>
        new NpgsqlConnectionStringBuilder(_admin) { Database = base_, Pooling = false }.ConnectionString;

    public Func<DbContext> Fabrique => () => new AppDbContext();

    private void Executer(string sql)
    {
        using var c = new NpgsqlConnection(_admin);
        c.Open();
        using var cmd = new NpgsqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", _admin);
        NpgsqlConnection.ClearAllPools();
        Executer($"DROP DATABASE IF EXISTS \"{_nom}\" WITH (FORCE)");
        Executer($"DROP DATABASE IF EXISTS \"{_nom}_media\" WITH (FORCE)");
    }
}

[CollectionDefinition(Nom)]
public sealed class CollectionVentes : ICollectionFixture<BaseDeVentes>
{
    public const string Nom = "Ventes sur PostgreSQL";
}
