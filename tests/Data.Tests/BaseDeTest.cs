using DalvoNo.Models;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Data.Tests;

/// <summary>
/// A fresh PostgreSQL database per test class, built by the code's own migrations. The server
/// comes from DALVONO_PG_CONN (the role must be allowed to create databases); the connection
/// variables are pointed at the new databases so that the contexts configure themselves as in the
/// program.
/// </summary>
public sealed class BaseDeTest : IDisposable
{
    private readonly string _admin;
    public string Nom { get; } = "dalvono_test_" + Guid.NewGuid().ToString("N")[..12];
    public string NomMedia => Nom + "_media";

    public BaseDeTest()
    {
        _admin = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
                 ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";
        Executer(_admin, $"CREATE DATABASE \"{Nom}\"");
        Executer(_admin, $"CREATE DATABASE \"{NomMedia}\"");
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", Vers(Nom));
        Environment.SetEnvironmentVariable("DALVONO_PG_MEDIA_CONN", Vers(NomMedia));
        using var db = new AppDbContext();
        db.Database.Migrate();
    }

    private string Vers(string base_) => new NpgsqlConnectionStringBuilder(_admin) { Database = base_, Pooling = false }.ConnectionString;

    private static void Executer(string conn, string sql)
    {
        using var c = new NpgsqlConnection(conn);
        c.Open();
        using var cmd = new NpgsqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DALVONO_PG_CONN", _admin);
        NpgsqlConnection.ClearAllPools();
        Executer(_admin, $"DROP DATABASE IF EXISTS \"{Nom}\" WITH (FORCE)");
        Executer(_admin, $"DROP DATABASE IF EXISTS \"{NomMedia}\" WITH (FORCE)");
    }
}

/// <summary>One database for all the tests, which run one after the other (the connection
/// variables are process-wide).</summary>
[CollectionDefinition("base")]
public sealed class CollectionBase : ICollectionFixture<BaseDeTest> { }
