using System;
using System.IO;
using System.Text.Json;


namespace DalvoNo.Setup
{
    /// <summary>
    /// Owns the workstation's install mode and server host, stored in config.json at the stable
    /// root, with the older mode.txt as a read-only fallback.
    /// </summary>
    public class SetupManager
    {
        /// <summary>
        /// Next to the running binaries, not the stable root, so it is the file an older install
        /// left in its own folder.
        /// </summary>
        private readonly string _legacyModeFilePath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mode.txt");

        /// <summary>
        /// Case-insensitive so hand-edited keys like "mode" still bind. Indented so the file stays
        /// editable by hand.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>
        /// Le répertoire de config.json : s'il vit dans un sous-dossier de version (layout
        /// Velopack <c>current\</c>), on remonte au parent. Vrai dossier si déjà stable.
        /// </summary>
        public static string ResolveStableRoot()
        {
            // Trims a trailing separator first, otherwise GetFileName would return "" and the
            // "current" check would never match.
            string baseDir = AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Example: C:\App\current\ gives C:\App, so config.json outlives each update.
            // GetDirectoryName is null only at a root, where baseDir is kept.
            return string.Equals(Path.GetFileName(baseDir), "current", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(baseDir) ?? baseDir
                : baseDir;
        }
        /// <summary>
        /// Resolved on every access, never cached.
        /// </summary>
        public static string ConfigPath => Path.Combine(ResolveStableRoot(), "config.json");

        // ─────────────────────────── Config persistée ───────────────────────────

        /// <summary>
        /// Charge la config. Fallback sur l'ancien <c>mode.txt</c> (mode seul) si
        /// <c>config.json</c> n'existe pas encore.
        /// </summary>
        public AppConfig LoadConfig()
        {
            // A missing, unreadable or malformed config.json, or the JSON literal null, all fall
            // through to the legacy mode with no server host.
            try
            {
                string path = ConfigPath;
                if (File.Exists(path))
                {
                    ConfigDto? dto = JsonSerializer.Deserialize<ConfigDto>(File.ReadAllText(path), JsonOpts);
                    // A blank or whitespace-only host is stored in memory as null. A host with
                    // content is trimmed.
                    if (dto != null)
                        return new AppConfig(ParseMode(dto.Mode), string.IsNullOrWhiteSpace(dto.ServerHost) ? null : dto.ServerHost.Trim());
                }
            }
            catch { /* fallback ci-dessous */ }

            // The legacy file carries the mode only, so the host is always null here.
            return new AppConfig(ReadLegacyMode(), null);
        }

        /// <summary>Persiste la config (indentée pour rester lisible / éditable à la main).</summary>
        public void SaveConfig(AppConfig config)
        {
            var dto = new ConfigDto
            {
                Mode = config.Mode.ToString(),
                ServerHost = config.ServerHost
            };
            // Overwrites the whole file with no catch, so I/O errors reach the caller. A null
            // ServerHost is written as JSON null.
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(dto, JsonOpts));
        }

        /// <summary>
        /// Mode is kept as text so that unknown or missing values load as Undefined instead of
        /// failing deserialisation.
        /// </summary>
        private sealed class ConfigDto
        {
            public string? Mode { get; set; }
            public string? ServerHost { get; set; }
        }

        // ─────────────────────────── Rétrocompat mode.txt ───────────────────────────

        /// <summary>Renvoie le mode d'installation de la config.</summary>
        public InstallationMode GetInstallationMode() => LoadConfig().Mode;

        /// <summary>Lit l'ancien <c>mode.txt</c> (fallback de migration).</summary>
        private InstallationMode ReadLegacyMode()
        {
            try
            {
                // A missing, empty or unreadable file all mean Undefined, never an exception.
                if (!File.Exists(_legacyModeFilePath)) return InstallationMode.Undefined;
                string[] lines = File.ReadAllLines(_legacyModeFilePath);
                if (lines.Length == 0) return InstallationMode.Undefined;
                // Only the first line is read. Anything after it is ignored.
                return ParseMode(lines[0]);
            }
            catch
            {
                return InstallationMode.Undefined;
            }
        }

        /// <summary>
        /// Trimmed and case-insensitive: " server " becomes Server. Null or any other text becomes
        /// Undefined.
        /// </summary>
        private static InstallationMode ParseMode(string? raw) => raw?.Trim().ToUpperInvariant() switch
        {
            "SERVER" => InstallationMode.Server,
            "CLIENT" => InstallationMode.Client,
            _ => InstallationMode.Undefined
        };

        /// <summary>
        /// Returns true whatever the stored config holds.
        /// </summary>
        public bool IsAppConfigured()
        {
            return true;
        }
    }
}
