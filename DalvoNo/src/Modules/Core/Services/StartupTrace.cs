using System.Diagnostics;
using System.IO;

namespace DalvoNo.Modules.Core.Services;

/// <summary>
/// Traçage de démarrage opt-in : chronomètre global + delta par phase, écrit
/// dans le fichier pointé par la variable d'environnement DALVONO_STARTUP_TRACE.
/// Sans variable d'environnement ou en cas d'erreur d'écriture : no-op complet.
/// </summary>
public static class StartupTrace
{
    /// <summary>
    /// The stopwatch starts when the type is first touched, so times are measured from the first
    /// use of StartupTrace, not from process start.
    /// </summary>
    private static readonly Stopwatch _sw = Stopwatch.StartNew();
    private static readonly string? _path = Environment.GetEnvironmentVariable("DALVONO_STARTUP_TRACE");
    private static readonly object _gate = new();
    private static long _lastMs;

    public static void Mark(string phase)
    {
        if (string.IsNullOrWhiteSpace(_path))
        {
            return;
        }

        try
        {
            // The lock keeps each line and the _lastMs update together, so deltas stay consistent
            // when phases are marked from several threads.
            lock (_gate)
            {
                var now = _sw.ElapsedMilliseconds;
                // Example: marks at 120 ms and 450 ms give "    450 ms (+   330) phase".
                File.AppendAllText(_path, $"{now,7} ms (+{now - _lastMs,6}) {phase}{Environment.NewLine}");
                _lastMs = now;
            }
        }
        catch
        {
        }
    }
}
