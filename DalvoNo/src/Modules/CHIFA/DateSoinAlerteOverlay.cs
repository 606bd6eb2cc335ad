using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GarreDex.Core;

namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Liseré rouge d'alerte posé autour du champ « date des soins » de Chifa, sous la forme
/// d'une fenêtre WPF transparente qui suit le champ tant que Chifa est au premier plan.
/// </summary>
internal static class DateSoinAlerteOverlay
{
    // Écart, en pixels, entre le liseré et le bord du champ.
    private const int Marge = 2;

    // Cache du « HWND », invalidé dès qu'il périme (fenêtre recréée).
    private static IntPtr _champHwnd;
    private static System.Windows.Window? _overlay;
    private static DispatcherTimer? _suivi;

    // Styles de fenêtre étendus (« GWL_EXSTYLE » = -20), lus et écrits par
    // « GetWindowLong »/« SetWindowLong » — « SetWindowLongPtr » n'est pas exporté sur x86.

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint GA_ROOT = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);
    [DllImport("user32.dll")]
    private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int w, int h, bool repaint);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);

    /// <summary>
    /// Recherche et met en cache à l'avance le « HWND » du champ, pour que la première
    /// alerte n'ait pas à le retrouver. Sans effet en cas d'échec.
    /// </summary>
    public static void Prewarm()
    {
        var base_ = System.Windows.Application.Current;
        if (base_ == null) return;
        // Prewarm may be called from any thread; the lookup runs on the UI dispatcher, so the call
        // is re-posted there and returns at once.
        if (!base_.Dispatcher.CheckAccess())
        {
            base_.Dispatcher.BeginInvoke(new Action(Prewarm));
            return;
        }

        try { ObtenirHandle(); }
        catch { }
    }

    /// <summary>
    /// Retrouve le « HWND » du champ « tb_date_soin » dans la fenêtre principale de Chifa,
    /// en deux tentatives (la seconde en repli). Le résultat reste en cache tant que la
    /// fenêtre existe.
    /// </summary>
    private static IntPtr ObtenirHandle()
    {
        // The cached handle is reused only while IsWindow still accepts it; once Chifa recreates
        // the field, the lookup runs again.
        if (_champHwnd != IntPtr.Zero && IsWindow(_champHwnd)) return _champHwnd;
        var win = ChifaContext.ChifaMainWindow;
        if (win == null) return IntPtr.Zero;
        var handle = new HWndControl(win, "tb_date_soin").Hwnd;
        // The second lookup passes false to HWndControl and runs only when the first one yields no
        // handle.
        if (handle == IntPtr.Zero) handle = new HWndControl(win, "tb_date_soin", false).Hwnd;
        // A zero handle is cached as well, but the check above never reuses zero, so a failed
        // lookup is retried on the next call.
        _champHwnd = handle;
        return handle;
    }

    /// <summary>
    /// Lit la date saisie dans le champ. « null » si absente ou illisible — le garde
    /// ne bloque alors rien.
    /// </summary>
    public static DateTime? LireDateSoin()
    {
        try
        {
            var handle = ObtenirHandle();
            if (handle == IntPtr.Zero) return null;
            // Lecture directe par le « HWND » mémorisé ; la valeur, elle, est relue à chaque appel.
            var texte = new HWndControl(handle).GetText()?.Trim();
            // An underscore means the input mask still has unfilled positions, so a half-typed
            // date yields null.
            if (string.IsNullOrWhiteSpace(texte) || texte.Contains('_')) return null; // masque non saisi
            // Exact formats are tried first, so "05/03/2024" reads as 5 March and not as an
            // invariant-culture month-first date.
            string[] formats = { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy" };
            if (DateTime.TryParseExact(texte, formats, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d))
                return d.Date;
            // This lenient parse is only a fallback for text that none of the three formats
            // accept.
            if (DateTime.TryParse(texte, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out d))
                return d.Date;
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Affiche l'alerte en plaçant une fenêtre WPF transparente, sans bords, au premier
    /// plan, traversée par la souris (« WS_EX_TRANSPARENT ») et jamais activée
    /// (« WS_EX_NOACTIVATE »), autour du champ. Idempotent : une alerte encore active est
    /// d'abord retirée.
    /// </summary>
    public static void Afficher()
    {
        var base_ = System.Windows.Application.Current;
        if (base_ == null) return;
        if (!base_.Dispatcher.CheckAccess())
        {
            base_.Dispatcher.BeginInvoke(new Action(Afficher));
            return;
        }

        try
        {
            var handle = ObtenirHandle();
            if (handle == IntPtr.Zero) return;
            if (!GetWindowRect(handle, out var rect)) return;
            // Marge grows the field's rectangle on every side. For a 100×20 field at (10,10) the
            // frame is 104×24 at (8,8).
            int left = rect.Left - Marge, top = rect.Top - Marge;
            int w = (rect.Right - rect.Left) + Marge * 2;
            int h = (rect.Bottom - rect.Top) + Marge * 2;
            // An empty or inverted rectangle, such as a collapsed field, shows no frame.
            if (w <= 0 || h <= 0) return;

            // Any previous frame is closed before the new one is built, so at most one overlay
            // exists.
            Masquer();

            // Cadre rouge creux autour du champ, transparent à l'intérieur.
            var liseré = new System.Windows.Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Focusable = false,
                IsHitTestVisible = false,
                Content = new Border
                {
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0x11, 0x11)),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(2),
                    Background = Brushes.Transparent,
                }
            };
            _overlay = liseré;
            // EnsureHandle creates the native window before Show, so the extended styles are in
            // place before the frame first appears.
            var liseréHwnd = new WindowInteropHelper(_overlay).EnsureHandle();
            // WS_EX_TRANSPARENT lets clicks pass through to the field beneath, and
            // WS_EX_NOACTIVATE keeps focus in Chifa while typing.
            SetWindowLong(liseréHwnd, GWL_EXSTYLE,
                GetWindowLong(liseréHwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE);
            _overlay.Show();
            // The window is placed in physical screen pixels with MoveWindow, because
            // GetWindowRect returns physical pixels and WPF Left/Top would be scaled by DPI.
            MoveWindow(liseréHwnd, left, top, w, h, true);

            // Suivi périodique du champ tant que l'alerte est affichée.
            _suivi ??= CreerTimer();
            _suivi.Start();
            // The first sync runs immediately rather than after the first 150 ms tick.
            Suivre();
        }
        catch { Masquer(); }
    }

    private static DispatcherTimer CreerTimer()
    {
        // At 150 ms the frame lags a moved Chifa window by at most about that long.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        timer.Tick += (_, _) => Suivre();
        return timer;
    }

    /// <summary>
    /// Recolle l'overlay au champ visé et ne le montre que si la fenêtre au premier plan
    /// appartient à Chifa (« GetAncestor(GA_ROOT) » comparé au « MainWindowHandle »).
    /// Retire l'alerte si le champ a disparu.
    /// </summary>
    private static void Suivre()
    {
        try
        {
            if (_overlay == null) return;
            // This reads the cached handle directly instead of calling ObtenirHandle, so a field
            // that disappears removes the alert and is not searched for again.
            if (_champHwnd == IntPtr.Zero || !IsWindow(_champHwnd) ||
                !GetWindowRect(_champHwnd, out var rect))
            {
                Masquer();
                return;
            }

            var attendu = ChifaContext.app?.MainWindowHandle ?? IntPtr.Zero;
            // The frame is hidden whenever the foreground root window is not Chifa's main window,
            // so it never floats over other applications.
            var visible = attendu != IntPtr.Zero &&
                          GetAncestor(GetForegroundWindow(), GA_ROOT) == attendu;
            _overlay.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            if (!visible) return;

            // Handle can be zero only if the overlay has no native window yet; in that case no
            // move is attempted.
            var handle = new WindowInteropHelper(_overlay).Handle;
            if (handle != IntPtr.Zero)
                MoveWindow(handle, rect.Left - Marge, rect.Top - Marge,
                    (rect.Right - rect.Left) + Marge * 2, (rect.Bottom - rect.Top) + Marge * 2,
                    true);
        }
        catch { }
    }

    /// <summary>
    /// Retire l'overlay et arrête son suivi.
    /// </summary>
    public static void Masquer()
    {
        var base_ = System.Windows.Application.Current;
        // With no Application the work runs on the calling thread, unlike Prewarm and Afficher,
        // which then do nothing.
        if (base_ != null && !base_.Dispatcher.CheckAccess())
        {
            base_.Dispatcher.BeginInvoke(new Action(Masquer));
            return;
        }
        try { _suivi?.Stop(); } catch { }
        try { _overlay?.Close(); } catch { }
        _overlay = null;
    }

    public static void Reinitialiser()
    {
        // This forces the next ObtenirHandle call to look the field up again in the current main
        // window.
        _champHwnd = IntPtr.Zero;
        Masquer();
    }
}
