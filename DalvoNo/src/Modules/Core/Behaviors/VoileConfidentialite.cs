/*
 * Reference-counted privacy veil. Each Poser returns a handle; the first one raises
 * ActifChange(true), and disposing the last outstanding handle raises ActifChange(false).
 */
using System;

namespace DalvoNo.Modules.Core.Behaviors;

public static class VoileConfidentialite
{
    private static int _demandes;

    public static bool Actif => _demandes > 0;

    public static event Action<bool> ActifChange;

    public static IDisposable Poser()
    {
        if (++_demandes == 1)
        {
            Notifier(true);
        }
        return new Levee();
    }

    private static void Notifier(bool actif)
    {
        try
        {
            ActifChange?.Invoke(actif);
        }
        catch
        {
        }
    }

    private sealed class Levee : IDisposable
    {
        private bool _faite;

        public void Dispose()
        {
            // A repeated Dispose on the same handle is ignored, so it cannot decrement the count
            // twice.
            if (_faite) return;

            _faite = true;
            if (--_demandes == 0)
            {
                Notifier(false);
            }
        }
    }
}
