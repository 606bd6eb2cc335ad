using System;
using System.Threading.Tasks;

namespace DalvoNo.Infrastructure;

/// <summary>
/// Exécute un travail sans l'attendre, en avalant ses exceptions pour qu'elles ne fassent
/// jamais tomber le processus.
/// </summary>
public static class TacheDetachee
{
    public static void Lancer(Func<Task> travail, string contexte)
    {
        // A null job is ignored rather than thrown.
        if (travail is null) return;
        // The task is discarded on purpose; since ExecuterAsync catches everything, it never
        // faults unobserved.
        _ = ExecuterAsync(travail, contexte);
    }

    private static async Task ExecuterAsync(Func<Task> travail, string contexte)
    {
        try
        {
            // Exceptions thrown synchronously by travail() are also caught, because the call is
            // inside the try.
            await travail().ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }
}
