using System.Runtime.CompilerServices;
using Npgsql;

namespace SyncMessaging.Tests;

/// <summary>Each test gets its own PostgreSQL database on the server named by DALVONO_PG_CONN.</summary>
internal static class PgDatabase
{
    // As DalvoNo's AppDbContext does before it opens the database.
    [ModuleInitializer]
    internal static void LegacyTimestamps() => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    public static string NewConnectionString() =>
        new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
            ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono")
        { Database = "syncmsg_" + Guid.NewGuid().ToString("N")[..12] }.ConnectionString;
}
