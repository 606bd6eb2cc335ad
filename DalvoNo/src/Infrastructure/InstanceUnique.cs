using System;
using System.Threading;
using System.Windows;

namespace DalvoNo.Infrastructure;

/// <summary>
/// Garantit qu'une seule instance interactive s'exécute, par session Windows.
/// </summary>
internal static class InstanceUnique
{
    /// <summary>
    /// Gives an instance that is still closing up to five seconds to release the mutex before this
    /// one gives up.
    /// </summary>
    static readonly TimeSpan DelaiAcquisition = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The Local\ prefix makes both names per session, so each Windows session gets its own
    /// instance.
    /// </summary>
    const string NomMutex = @"Local\DalvoNo.Officine.InstanceUnique";
    const string NomEvenementActivation = @"Local\DalvoNo.Officine.Activer";

    static Mutex? _mutex;
    static EventWaitHandle? _evenementActivation;
    static RegisteredWaitHandle? _attenteActivation;

    /// <summary>
    /// Tente de prendre le mutex unique.
    /// Attend jusqu'à <see cref="DelaiAcquisition"/> pour couvrir le cas où la
    /// première instance est encore en train de se fermer.
    /// </summary>
    public static bool Acquerir()
    {
        // Created without ownership; ownership comes only from WaitOne, so Liberer may find it not
        // owned.
        _mutex = new Mutex(false, NomMutex);
        try
        {
            // False after five seconds means another instance still holds it; the caller is
            // expected to signal it and quit.
            return _mutex.WaitOne(DelaiAcquisition);
        }
        catch (AbandonedMutexException)
        {
            // L'instance précédente a crashé : on prend le mutex quand même.
            return true;
        }
    }

    /// <summary>
    /// Réveille l'instance déjà ouverte ; sans effet si aucune n'écoute.
    /// </summary>
    public static void SignalerInstanceExistante()
    {
        try
        {
            // Throws when no instance has created the event; the empty catch makes that a no-op.
            using var evenement = EventWaitHandle.OpenExisting(NomEvenementActivation);
            evenement.Set();
        }
        catch { }
    }

    public static void EcouterActivation(Application app)
    {
        // AutoReset, so each Set wakes the callback once and the event is rearmed without any
        // reset call.
        _evenementActivation = new EventWaitHandle(false, EventResetMode.AutoReset, NomEvenementActivation);
        // The callback runs on a thread-pool thread, so the window work is sent to the UI
        // dispatcher. executeOnlyOnce is false, so every signal is handled.
        _attenteActivation = ThreadPool.RegisterWaitForSingleObject(
            _evenementActivation,
            (_, _) => app.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => RamenerAuPremierPlan(app))),
            null,
            Timeout.Infinite,
            false);
    }

    static void RamenerAuPremierPlan(Application app)
    {
        var fenetre = app.MainWindow;
        if (fenetre == null) return;
        try
        {
            if (fenetre.WindowState == WindowState.Minimized) fenetre.WindowState = WindowState.Normal;
            fenetre.Show();
            fenetre.Activate();
            // Setting Topmost to true then false lifts the window above the others without leaving
            // it always on top.
            fenetre.Topmost = true;
            fenetre.Topmost = false;
            fenetre.Focus();
        }
        catch (System.InvalidOperationException) { }
    }

    public static void Liberer()
    {
        // The wait is unregistered before the event is disposed so that the callback cannot fire
        // on a disposed handle.
        try { _attenteActivation?.Unregister(null); } catch { }
        try { _evenementActivation?.Dispose(); } catch { }
        // ReleaseMutex throws when this thread does not own the mutex, for example after a failed
        // WaitOne.
        try { _mutex?.ReleaseMutex(); }
        catch { /* déjà relâché ou non possédé */ }
        try { _mutex?.Dispose(); } catch { }
    }
}
