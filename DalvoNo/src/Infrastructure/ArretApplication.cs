using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Infrastructure;

/// <summary>
/// Arrêt de l'application : fermeture des fenêtres puis de l'application, avec un chien de garde
/// qui tue le processus s'il n'est pas terminé dans le délai.
/// </summary>
internal static class ArretApplication
{
    /// <summary>
    /// Set once by the first call to DemanderArret; later calls return at once, so windows are
    /// closed and Shutdown is called only once.
    /// </summary>
    static int _arretDemande;
    /// <summary>
    /// Keeps a single watchdog thread even when DemanderArret and TerminerMaintenant both arm it.
    /// </summary>
    static int _chienArme;

    public static void DemanderArret()
    {
        if (Interlocked.Exchange(ref _arretDemande, 1) != 0) return;
        // Armed before any window is closed, so a Close or Shutdown that hangs still ends in a
        // kill after five seconds.
        ArmerChienDeGarde();

        var app = Application.Current;
        // With no WPF application there is no dispatcher loop to stop, so the process exits
        // directly.
        if (app == null) { TerminerMaintenant(0); return; }

        // Refermer les fenêtres sans passer par la confirmation : celle-ci attendrait l'OK.
        try { PrincipalViewModel.BypassCloseConfirmation = true; } catch { }
        // The window list is copied first because closing a window changes app.Windows during the
        // loop.
        foreach (var window in app.Windows.OfType<Window>().ToList())
        {
            try { window.Close(); } catch { }
        }

        try { app.Shutdown(); }
        catch { TerminerMaintenant(0); }
    }

    /// <summary>
    /// Termine sans passer par la boucle WPF.
    /// </summary>
    public static void TerminerMaintenant(int codeSortie)
    {
        ArmerChienDeGarde();
        // If Exit throws or returns, Kill is the fallback, and the watchdog already armed is the
        // last resort.
        try { Environment.Exit(codeSortie); } catch { }
        try { Process.GetCurrentProcess().Kill(); } catch { }
    }

    private static readonly TimeSpan DelaiChienDeGarde = TimeSpan.FromSeconds(5);

    private static void ArmerChienDeGarde()
    {
        if (Interlocked.Exchange(ref _chienArme, 1) != 0) return;

        var chien = new Thread(() =>
        {
            // A background thread does not keep the process alive, so a clean exit before the
            // delay ends it quietly.
            Thread.Sleep(DelaiChienDeGarde);
            try { Process.GetCurrentProcess().Kill(); } catch { }
        }) { IsBackground = true, Name = "DalvoNo.ChienDeGardeArret" };
        chien.Start();
    }
}
