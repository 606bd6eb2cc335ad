using System.IO;
using System.Text.Json;
using DalvoNo.Models;

namespace DalvoNo.Setup
{
    /// <summary>
    /// Réglages de sauvegarde de l'utilisateur (<see cref="BackupSettings"/>) dans
    /// %AppData%\DalvoNo\backup-settings.json ; la copie protégée que lit le worker est tenue à
    /// part (Infrastructure.Protection). Un fichier absent ou illisible donne les réglages par défaut.
    /// </summary>
    public static class BackupSettingsService
    {
        private static readonly object _verrou = new();
        private static readonly JsonSerializerOptions _options = new() { WriteIndented = true };

        public static string CheminFichier { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvoNo", "backup-settings.json");

        public static BackupSettings Load()
        {
            lock (_verrou)
            {
                try
                {
                    if (File.Exists(CheminFichier))
                        return JsonSerializer.Deserialize<BackupSettings>(File.ReadAllText(CheminFichier), _options)
                               ?? new BackupSettings();
                }
                catch (JsonException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return new BackupSettings();
            }
        }

        public static void Save(BackupSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            lock (_verrou)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CheminFichier)!);
                var temporaire = CheminFichier + ".tmp";
                File.WriteAllText(temporaire, JsonSerializer.Serialize(settings, _options));
                File.Move(temporaire, CheminFichier, overwrite: true);
            }
        }
    }
}
