/*
 * Inserts one row into a PostgreSQL table for tests, reading the connection string from an
 * environment variable and opening its own connection outside any EF context. It asks the schema
 * catalogue which columns must be given, fills the ones the caller left out with a placeholder for
 * their data type, then runs one parameterised INSERT that returns the new row's "Id".
 */
using Npgsql;

namespace Data.Tests;

/// <summary>
/// Test helper: inserts a row giving only the columns a test cares about; every other NOT NULL
/// column without a default gets its type's empty value. Returns the row's Id.
/// </summary>
internal static class Lignes
{
    public static object Inserer(string table, params (string Colonne, object Valeur)[] valeurs)
    {
        using var c = new NpgsqlConnection(Environment.GetEnvironmentVariable("DALVONO_PG_CONN"));
        c.Open();
        // Column names must be unique: ToDictionary throws on a duplicate name.
        var donnees = valeurs.ToDictionary(v => v.Colonne, v => v.Valeur);
        // Only NOT NULL columns with no default that are not identity columns are listed, since
        // the insert fails without them. The filter is on table name alone, so a table of the same
        // name in another schema adds its columns too.
        using (var info = new NpgsqlCommand(
            "SELECT column_name, data_type FROM information_schema.columns WHERE table_name = @t AND is_nullable = 'NO' AND column_default IS NULL AND is_identity = 'NO'", c))
        {
            info.Parameters.AddWithValue("t", table);
            using var r = info.ExecuteReader();
            // Columns the caller already gave are kept. Unlisted data types fall back to the
            // decimal 0m.
            while (r.Read())
                if (!donnees.ContainsKey(r.GetString(0)))
                    donnees[r.GetString(0)] = r.GetString(1) switch
                    {
                        "uuid" => Guid.NewGuid(),
                        "boolean" => false,
                        "character" => "0",
                        "text" or "character varying" => "",
                        "timestamp without time zone" or "timestamp with time zone" or "date" => DateTime.Now,
                        "integer" => 0,
                        "bigint" => 0L,
                        "smallint" => (short)0,
                        _ => 0m
                    };
        }
        // Names are double-quoted so mixed-case column names match. Values go in as parameters
        // @p0, @p1 and so on, in the order of the keys list.
        var cols = donnees.Keys.ToList();
        using var cmd = new NpgsqlCommand(
            $"INSERT INTO \"{table}\" ({string.Join(", ", cols.Select(k => $"\"{k}\""))}) VALUES ({string.Join(", ", cols.Select((_, i) => "@p" + i))}) RETURNING \"Id\"", c);
        for (int i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("p" + i, donnees[cols[i]]);
        // The table must have an "Id" column for RETURNING to succeed. Its value comes back boxed,
        // so the caller casts it.
        return cmd.ExecuteScalar()!;
    }
}
