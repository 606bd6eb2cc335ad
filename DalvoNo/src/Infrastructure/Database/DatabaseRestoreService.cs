/*
 * Restores a pg_restore archive into a scratch database and swaps it in for the target only once
 * the restore has succeeded. Each SQL statement runs through ExecuterAsync on a fresh connection.
 * Any failure, exceptions included, ends up in the Message of the returned BackupResult.
 */
using Npgsql;
using DalvoNo.Infrastructure.Database.HorsSite;

namespace DalvoNo.Infrastructure.Database;

/// <summary>
/// Restaure une sauvegarde (pg_restore) dans une base neuve, qui ne remplace la base d'origine
/// qu'une fois la restauration réussie : une sauvegarde illisible laisse la base intacte.
/// </summary>
public class DatabaseRestoreService
{
    private readonly EmbeddedPostgresService _service;

    public DatabaseRestoreService(EmbeddedPostgresService service) => _service = service;

    public async Task<BackupResult> RestoreAsync(string database, string filePath, CancellationToken ct = default)
    {
        var r = new BackupResult { Database = database, FilePath = filePath };
        // The scratch name is the target plus a suffix, e.g. ventes gives ventes_restauration. A
        // leftover from an earlier run is dropped before the new one is created.
        var temporaire = database + "_restauration";
        try
        {
            await ExecuterAsync($"DROP DATABASE IF EXISTS {Id(temporaire)} WITH (FORCE)", ct);
            await ExecuterAsync($"CREATE DATABASE {Id(temporaire)}", ct);
            var erreur = await _service.ExecuterOutilAsync("pg_restore", _service.Connexion(temporaire),
                ["--no-owner", "--exit-on-error", "-d", temporaire, filePath], ct);
            if (erreur != null)
            {
                await ExecuterAsync($"DROP DATABASE IF EXISTS {Id(temporaire)} WITH (FORCE)", ct);
                r.Message = erreur;
                return r;
            }
            // Empties Npgsql's pools so that idle connections this process holds to the target are
            // not handed out again after the forced drop ends their sessions.
            NpgsqlConnection.ClearAllPools();
            await ExecuterAsync($"DROP DATABASE IF EXISTS {Id(database)} WITH (FORCE)", ct);
            await ExecuterAsync($"ALTER DATABASE {Id(temporaire)} RENAME TO {Id(database)}", ct);
            r.Success = true;
            r.Message = "base restaurée.";
        }
        catch (Exception ex) { r.Message = ex.Message; }
        return r;
    }

    /// <summary>
    /// Doubles inner double quotes, e.g. ab"c becomes "ab""c", so no name can close the quoted
    /// identifier early.
    /// </summary>
    private static string Id(string nom) => "\"" + nom.Replace("\"", "\"\"") + "\"";

    private async Task ExecuterAsync(string sql, CancellationToken ct)
    {
        // Goes through the postgres maintenance database, since PostgreSQL cannot drop or rename
        // the database a connection is using.
        await using var c = new NpgsqlConnection(_service.Connexion("postgres").ConnectionString);
        await c.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(sql, c);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
