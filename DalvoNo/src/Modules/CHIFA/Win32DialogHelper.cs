/*
 * Shows the dosage window as a modal over an external window, given by its handle, without
 * blocking the caller's dispatcher. The window runs on its own STA thread, and the caller gets a
 * Task that completes when the dialog returns. While the dialog is open, the public flag is set
 * and the external window is disabled. On close or error, that window is re-enabled and brought
 * back to the foreground if no window of its process holds it. PosologieResult carries the entered
 * values.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DalvoNo.Modules.CHIFA;

// ─────────────────────────────────────────────────────────────────────────────
//  HELPER WIN32 — MODALE POSOLOGIE AU-DESSUS DE CHIFA
// ─────────────────────────────────────────────────────────────────────────────

public static class Win32DialogHelper
{
    /// <summary>True tant que la fenêtre posologie est ouverte.</summary>
    public static volatile bool IsPosologieOuverte = false;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool BringWindowToTop(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    /// <summary>
    /// Affiche le modal posologie SANS bloquer le dispatcher appelant.
    /// ShowDialog est appelé depuis un thread STA dédié.
    /// </summary>
    public static Task<PosologieResult?> ShowPosologieAsync(
        IntPtr chifaHwnd,
        int duration,
        bool isFixed,
        string? produitNom = null,
        string? formeParDefaut = null)
    {
        // This bridges the dialog thread back to the caller: the task completes only when
        // ShowDialog returns or throws on that thread.
        var tcs = new TaskCompletionSource<PosologieResult?>();
        // The flag is set before the thread even starts, so it reads true before the window
        // appears. It is cleared on the dialog thread in both the success and the error path.
        IsPosologieOuverte = true;

        var dialogThread = new System.Threading.Thread(() =>
        {
            try
            {
                // With no Application in the process, one is created with explicit shutdown, so
                // closing this dialog does not end it.
                if (Application.Current is null)
                    new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                var view = new PosologieView(duration, isFixed, produitNom, formeParDefaut);

                // SourceInitialized fires once the dialog has its Win32 handle, before it is
                // shown. Disabling the external window here blocks input to it for the dialog's
                // whole lifetime.
                view.SourceInitialized += (_, _) =>
                {
                    if (chifaHwnd != IntPtr.Zero)
                        EnableWindow(chifaHwnd, false);
                };

                // The external window is re-enabled as soon as closing starts. Closed below
                // repeats this; enabling an already enabled window changes nothing.
                view.Closing += (_, _) =>
                {
                    if (chifaHwnd != IntPtr.Zero)
                        EnableWindow(chifaHwnd, true);
                };
                view.Closed += (_, _) =>
                {
                    if (chifaHwnd != IntPtr.Zero)
                        EnableWindow(chifaHwnd, true);
                };

                bool? ok = view.ShowDialog();

                RendreLeDevantAChifa(chifaHwnd);
                IsPosologieOuverte = false;
                // Only a DialogResult of exactly true yields ResultValue; false or null (window
                // closed) gives a null result.
                tcs.SetResult(ok == true ? view.ResultValue : null);
            }
            catch (Exception ex)
            {
                // Garantir la réactivation Chifa AVANT de propager l'exception.
                try { if (chifaHwnd != IntPtr.Zero) EnableWindow(chifaHwnd, true); } catch { }
                RendreLeDevantAChifa(chifaHwnd);
                IsPosologieOuverte = false;
                tcs.TrySetException(ex);
            }
        });

        // WPF windows require an STA thread. As a background thread, it does not keep the process
        // alive at exit.
        dialogThread.SetApartmentState(System.Threading.ApartmentState.STA);
        dialogThread.IsBackground = true;
        dialogThread.Start();
        return tcs.Task;
    }

    // La modale vit sur un thread WPF séparé : à la fermeture, Chifa ne repasse pas
    // devant seul. On le remet au premier plan, sauf si une fenêtre du process Chifa
    // y est déjà.
    static void RendreLeDevantAChifa(IntPtr chifaHwnd)
    {
        // IsWindow skips handles whose window has been destroyed since the call started.
        if (chifaHwnd == IntPtr.Zero || !IsWindow(chifaHwnd)) return;
        try
        {
            var active = GetForegroundWindow();
            if (active == chifaHwnd) return;
            uint chifaPid, attente;
            GetWindowThreadProcessId(chifaHwnd, out chifaPid);
            if (active != IntPtr.Zero)
            {
                GetWindowThreadProcessId(active, out attente);
                // A window of the same process already in front is left there.
                if (attente == chifaPid) return;
            }
            var currentThread = GetCurrentThreadId();
            // With no foreground window, this returns 0 and no input attach is tried.
            var foregroundThread = GetWindowThreadProcessId(active, out _);
            // Sharing input state with the foreground thread lets SetForegroundWindow succeed from
            // a thread that does not own the foreground.
            var attached = foregroundThread != 0 && foregroundThread != currentThread &&
                           AttachThreadInput(currentThread, foregroundThread, true);
            try
            {
                BringWindowToTop(chifaHwnd);
                SetForegroundWindow(chifaHwnd);
            }
            finally
            {
                // The threads are detached only when the attach succeeded, so no other thread's
                // input is left joined.
                if (attached)
                    AttachThreadInput(currentThread, foregroundThread, false);
            }
        }
        catch { }
    }
}

// ─────────────────────────────────────────────────────────────────────────────
//  PosologieResult
// ─────────────────────────────────────────────────────────────────────────────
public class PosologieResult
{
    /// <summary>
    /// Plain settable values with no checks or defaults of their own.
    /// </summary>
    public int Duree { get; set; }
    public int FrequenceDePrises { get; set; }
    public string? CycleDePrise { get; set; }
    public string? Forme { get; set; }
    public double NombreUniteMedicament { get; set; }
}
