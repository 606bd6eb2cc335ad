using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoNo.Modules.Core.Services;

/// <summary>
/// Garde-fou contre l'attente inconditionnelle d'une tâche lente.
///
/// <see cref="AvecDelai{T}"/> rend la main au terme du délai ; la tâche en retard
/// continue en arrière-plan et son issue est observée pour ne pas laisser
/// d'exception non observée.
/// </summary>
public static class TacheBornee
{
    public static async Task<(bool Terminee, T Resultat)> AvecDelai<T>(Task<T> tache, TimeSpan delai)
    {
        ArgumentNullException.ThrowIfNull(tache);

        // The Delay task is not cancelled and runs until it ends. A tache already faulted or
        // completed before the delay wins immediately.
        var premier = await Task.WhenAny(tache, Task.Delay(delai)).ConfigureAwait(false);
        if (!ReferenceEquals(premier, tache))
        {
            Observer(tache);
            // On timeout the result is default(T), so callers must check Terminee before using
            // Resultat.
            return (false, default!);
        }

        return (true, await tache.ConfigureAwait(false));
    }

    /// <summary>
    /// The continuation reads Exception, which marks the fault as observed. It runs only if the
    /// task faults.
    /// </summary>
    public static void Observer(Task? tache) =>
        tache?.ContinueWith(
            t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
}
