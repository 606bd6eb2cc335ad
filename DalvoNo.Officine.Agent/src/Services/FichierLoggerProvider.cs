/*
 * Writes Microsoft.Extensions.Logging entries to one text file per local day under the common
 * application data folder. Each logger it creates checks the minimum level and passes its
 * formatted message back to the provider. The provider handles each write under a single lock: it
 * creates the folder, appends the line and the exception text, and then tries a purge. The purge
 * runs at most once an hour and deletes files older than the retention window. Any write or purge
 * failure is silently swallowed.
 */
using Microsoft.Extensions.Logging;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Journal d'exploitation de l'Agent : un fichier par jour dans
/// <c>%ProgramData%\DalvoNo\agent-logs</c>.
/// Aucun package externe : ILoggerProvider suffit.
/// Purge automatique au-delà de <see cref="JoursConserves"/> jours.
/// </summary>
public sealed class FichierLoggerProvider : ILoggerProvider
{
    private const int JoursConserves = 7;

    private readonly string dossier;
    private readonly LogLevel minimum;
    private readonly object verrou = new();
    /// <summary>
    /// Starting at MinValue makes the very first write also run a purge.
    /// </summary>
    private DateTime dernierePurge = DateTime.MinValue;

    public FichierLoggerProvider(LogLevel minimum = LogLevel.Information)
    {
        this.minimum = minimum;
        dossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DalvoNo", "agent-logs");
    }

    public ILogger CreateLogger(string categoryName) => new FichierLogger(this, categoryName);

    /// <summary>
    /// None is excluded explicitly because its value sits above Critical and would otherwise pass
    /// the threshold.
    /// </summary>
    internal bool Actif(LogLevel niveau) => (int)niveau >= (int)minimum && niveau != LogLevel.None;

    internal void Ecrire(LogLevel niveau, string categorie, string message, Exception? ex)
    {
        try
        {
            // The lock serialises the appends and the updates to dernierePurge across every logger
            // sharing this provider.
            lock (verrou)
            {
                Directory.CreateDirectory(dossier);
                var ligne = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} " +
                            $"[{Abrege(niveau)}] {categorie}: {message}";
                if (ex is not null) ligne += Environment.NewLine + ex;
                // The name uses the local date, so the first entry after midnight starts a new
                // file.
                var fichier = Path.Combine(dossier, $"agent-{DateTime.Now:yyyy-MM-dd}.log");
                File.AppendAllText(fichier, ligne + Environment.NewLine);
                Purger();
            }
        }
        catch
        {
            // Le journal ne doit jamais casser l'Agent : disque plein, droits, antivirus… On avale.
        }
    }

    private void Purger()
    {
        // The hourly throttle is measured in UTC, independent of local clock changes.
        if (DateTime.UtcNow - dernierePurge < TimeSpan.FromHours(1)) return;
        dernierePurge = DateTime.UtcNow;
        // With 7 days kept, a file last written before midnight seven days ago is deleted.
        var seuil = DateTime.Now.Date.AddDays(-JoursConserves);
        foreach (var f in Directory.EnumerateFiles(dossier, "agent-*.log"))
        {
            // A per-file catch lets one locked or protected file fail without stopping the rest.
            try { if (File.GetLastWriteTime(f) < seuil) File.Delete(f); } catch { }
        }
    }

    private static string Abrege(LogLevel n) => n switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRI",
        _ => "???",
    };

    public void Dispose() { }

    private sealed class FichierLogger : ILogger
    {
        private readonly FichierLoggerProvider provider;
        private readonly string categorie;

        public FichierLogger(FichierLoggerProvider provider, string categorie)
        {
            this.provider = provider;
            this.categorie = categorie;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => provider.Actif(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // The formatter runs only for enabled levels, so filtered messages are never
            // formatted.
            if (!IsEnabled(logLevel)) return;
            provider.Ecrire(logLevel, categorie, formatter(state, exception), exception);
        }
    }
}
