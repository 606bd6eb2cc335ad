using System.Diagnostics;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;

namespace DalvoNo.Infrastructure.Database;

/// <summary>Serveur PostgreSQL local du poste serveur.</summary>
public class EmbeddedPostgresService
{
    /// <summary>Dossier des données du cluster local (PGDATA) ; <c>null</c> s'il n'est pas connu.</summary>
    public string? DataDir { get; } = Environment.GetEnvironmentVariable("PGDATA");

    /// <summary>Base principale du programme.</summary>
    public string Database => Connexion().Database!;

    /// <summary>Base des médias.</summary>
    public string DatabaseMedias
    {
        get { using var db = new MediaDbContext(); return new NpgsqlConnectionStringBuilder(db.Database.GetConnectionString()).Database!; }
    }

    /// <summary>Connexion de la base principale, ou d'une autre base du même serveur.</summary>
    public NpgsqlConnectionStringBuilder Connexion(string? database = null)
    {
        using var db = new AppDbContext();
        var b = new NpgsqlConnectionStringBuilder(db.Database.GetConnectionString());
        if (database != null) b.Database = database;
        return b;
    }

    /// <summary>
    /// Lance un outil du serveur (pg_dump, pg_restore) sur la base de <paramref name="connexion"/> :
    /// celui du dossier « pg » livré avec le programme, sinon celui du PATH. Le mot de passe passe
    /// par l'environnement, jamais par la ligne de commande. Rend l'erreur, ou <c>null</c>.
    /// </summary>
    public async Task<string?> ExecuterOutilAsync(string outil, NpgsqlConnectionStringBuilder connexion,
        IEnumerable<string> arguments, CancellationToken ct = default)
    {
        var livre = Path.Combine(AppContext.BaseDirectory, "pg", OperatingSystem.IsWindows() ? outil + ".exe" : outil);
        var psi = new ProcessStartInfo(File.Exists(livre) ? livre : outil)
        {
            RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in arguments) psi.ArgumentList.Add(a);
        psi.Environment["PGHOST"] = connexion.Host;
        psi.Environment["PGPORT"] = connexion.Port.ToString();
        psi.Environment["PGUSER"] = connexion.Username;
        psi.Environment["PGPASSWORD"] = connexion.Password;
        psi.Environment["PGDATABASE"] = connexion.Database;
        using var p = Process.Start(psi)!;
        var erreur = p.StandardError.ReadToEndAsync(ct);
        await p.StandardOutput.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        return p.ExitCode == 0 ? null : $"{outil} : {(await erreur).Trim()}";
    }
}
