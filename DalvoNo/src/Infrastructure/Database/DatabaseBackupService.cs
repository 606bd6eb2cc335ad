using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Npgsql;
using DalvoNo.Infrastructure.Database.HorsSite;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA.Services;

namespace DalvoNo.Infrastructure.Database;

/// <summary>
/// Sauvegarde locale des bases choisies (pg_dump, format personnalisé) dans le dossier de
/// sauvegarde, un fichier « base_aaaaMMjj_HHmmss.backup » (UTC) par base ; seules les
/// <see cref="BackupSettings.RetentionCount"/> dernières sont gardées.
/// </summary>
public class DatabaseBackupService
{
    public const string Extension = ".backup";
    private static readonly Regex Nom = new(@"^(?<base>.+)_(?<date>\d{8}_\d{6})\.backup$");
    private readonly EmbeddedPostgresService _service;

    public DatabaseBackupService(EmbeddedPostgresService service) => _service = service;

    public static string DossierParDefaut { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoNo", "Backups");

    public async Task<List<BackupResult>> RunBackupAsync(BackupSettings settings, CancellationToken ct = default)
    {
        var dossier = string.IsNullOrWhiteSpace(settings.BackupFolderPath) ? DossierParDefaut : settings.BackupFolderPath;
        var connexions = new List<NpgsqlConnectionStringBuilder>();
        if (settings.BackupDalvoNoDb) connexions.Add(_service.Connexion());
        if (settings.BackupMediaDb) connexions.Add(_service.Connexion(_service.DatabaseMedias));
        if (settings.BackupChifaDb && !string.IsNullOrWhiteSpace(settings.ChifaConnectionSnapshot))
            connexions.Add(new NpgsqlConnectionStringBuilder(ChifaConnection.AppliquerSecret(settings.ChifaConnectionSnapshot)));

        var resultats = new List<BackupResult>();
        if (connexions.Count == 0) return resultats;
        Directory.CreateDirectory(dossier);
        foreach (var c in connexions)
        {
            var fichier = Path.Combine(dossier, $"{c.Database}_{DateTime.UtcNow:yyyyMMdd_HHmmss}{Extension}");
            var r = new BackupResult { Database = c.Database!, FilePath = fichier };
            try
            {
                var erreur = await _service.ExecuterOutilAsync("pg_dump", c, ["-Fc", "-f", fichier], ct);
                r.Success = erreur == null;
                r.Message = erreur ?? $"sauvegardée ({Path.GetFileName(fichier)}).";
            }
            catch (Exception ex) { r.Message = ex.Message; }
            if (r.Success)
                foreach (var ancien in ListBackups(dossier, [r.Database]).Skip(Math.Max(1, settings.RetentionCount)))
                    File.Delete(ancien.FilePath);
            else if (File.Exists(fichier))
                File.Delete(fichier);
            resultats.Add(r);
        }
        return resultats;
    }

    /// <summary>Sauvegardes du dossier (des seules bases nommées, si données), la plus récente d'abord.</summary>
    public static List<BackupFileInfo> ListBackups(string folder, IEnumerable<string>? databases = null)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return [];
        var bases = databases?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Directory.EnumerateFiles(folder, "*" + Extension)
            .Select(f => (Fichier: new FileInfo(f), M: Nom.Match(Path.GetFileName(f))))
            .Where(x => x.M.Success && (bases == null || bases.Contains(x.M.Groups["base"].Value)))
            .Select(x => new BackupFileInfo
            {
                Database = x.M.Groups["base"].Value,
                FilePath = x.Fichier.FullName,
                FileName = x.Fichier.Name,
                CreatedUtc = DateTime.SpecifyKind(DateTime.ParseExact(x.M.Groups["date"].Value, "yyyyMMdd_HHmmss",
                    CultureInfo.InvariantCulture), DateTimeKind.Utc),
                SizeBytes = x.Fichier.Length,
            })
            .OrderByDescending(b => b.CreatedUtc)
            .ToList();
    }
}
