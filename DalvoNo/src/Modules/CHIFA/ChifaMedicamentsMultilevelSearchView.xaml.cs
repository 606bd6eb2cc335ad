using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using GarreDex.Core;
using DalvoNo.Models;

namespace DalvoNo.Modules.CHIFA
{
    public partial class ChifaMedicamentsMultilevelSearchView : Window
    {
        private const uint GA_ROOT = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT p);

        [DllImport("user32.dll")]
        private static extern nint GetAncestor(nint hwnd, uint gaFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO info);

        [StructLayout(LayoutKind.Sequential)]
        private struct GUITHREADINFO
        {
            public int cbSize;
            public int flags;
            public nint hwndActive;
            public nint hwndFocus;
            public nint hwndCapture;
            public nint hwndMenuOwner;
            public nint hwndMoveSize;
            public nint hwndCaret;
            public RECT rcCaret;
        }

        // Vrai focus clavier, partout (même hors de notre fenêtre du processus).
        private bool FocusSystemeSurNotreFenetre()
        {
            // cbSize has to be filled in before the call, or GetGUIThreadInfo rejects the struct.
            // Thread id 0 asks about the foreground thread, so this checks focus across the whole
            // desktop and not just this process.
            var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
            if (!GetGUIThreadInfo(0, ref info)) return false;
            nint ourHwnd = new WindowInteropHelper(this).Handle;
            // The handle stays zero until the window has a Win32 source, so a window not yet shown
            // never counts as focused.
            return ourHwnd != IntPtr.Zero && info.hwndFocus == ourHwnd;
        }

        public ChifaMedicamentsMultilevelSearchView()
        {
            InitializeComponent();
            Loaded += AfterLoadedHandler;
            // ChifaCRUD and ChifaContext are referenced by type, so their events outlive this
            // window. Without these unsubscriptions, a closed window would keep being called and
            // kept alive.
            Closed += (_, _) =>
            {
                ChifaCRUD.CodeBarreInputRequested -= CodeBarreInputRequestedHandler;
                ChifaContext.DetailsFactureEnabledChanged -= OnDetailsFactureEnabledChanged;
                if (textBox != null) textBox.PreviewKeyDown -= OnSearchPreviewKeyDown;
            };
        }

        private TextBox textBox;

        // Rappel : désactive/réactive et assombrit via le Dispatcher (appel asynchrone).
        private void OnDetailsFactureEnabledChanged(bool enabled)
        {
            // The event can be raised from any thread, and the TextBox may only be touched on its
            // dispatcher thread, hence the queued call.
            Dispatcher.BeginInvoke(new Action(() => AppliquerEtatActivation(enabled)));
        }

        private Brush _fondActif;
        private bool? _etatApplique;

        // Assombrit (et bloque) le champ quand la saisie est désactivée ;
        // restitue le fond d'origine (mémorisé).
        private static readonly Brush FondDesactive =
            new SolidColorBrush(Color.FromRgb(240, 240, 240));

        private void AppliquerEtatActivation(bool enabled)
        {
            if (textBox == null) return;
            // _etatApplique starts null, so the first call always applies. Later calls with an
            // unchanged state do nothing.
            if (_etatApplique == enabled) return;
            _etatApplique = enabled;

            // The original background is captured only once, before any dimming. If the very first
            // state is disabled, the brush is still read before it is overwritten.
            if (_fondActif == null) _fondActif = textBox.Background;
            textBox.IsEnabled = enabled;
            textBox.Background = enabled ? (_fondActif ?? Brushes.White) : FondDesactive;
        }

        private void CodeBarreInputRequestedHandler(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Focus attempts are best effort. An InvalidOperationException from the queued
                // callback is dropped instead of reaching the dispatcher.
                try { TenterPriseDeFocus(); } catch (InvalidOperationException) { }
            }));
        }

        private void TenterPriseDeFocus()
        {
            // Ne pas voler le focus à la fenêtre de posologie ni à la fenêtre PIN.
            if (Win32DialogHelper.IsPosologieOuverte || ChifaPinVendeurView.EstAffiche) return;

            if (textBox == null || !IsVisible || !textBox.IsVisible) return;

            if (!ChifaContext.IsDetailsFactureEnabled) return;

            // Un dialogue modal est actif : le réactiver plutôt que voler le focus.
            if (ChifaContext.DialogueModalActif != 0)
            {
                ChifaContext.ActiverDialogueModalActif();
                return;
            }

            var app = ChifaContext.app;

            // Sans fenêtre principale de l'application, rien à faire.
            nint ourHwnd = app?.MainWindowHandle ?? IntPtr.Zero;
            if (ourHwnd == 0) return;

            // Ne voler le focus que si eDAMAN est l'application active : ancêtre de la
            // fenêtre de premier plan = fenêtre d'eDAMAN.
            nint fg = User32.GetForegroundWindow();
            // GA_ROOT climbs to the top-level window. Focus is taken only when that root is the
            // application's main window, so no other program loses focus.
            if (GetAncestor(fg, GA_ROOT) != ourHwnd) return;

            // Le focus clavier est déjà sur notre fenêtre : focus et sélection du champ.
            if (FocusSystemeSurNotreFenetre())
            {
                textBox.Focus();
                textBox.SelectAll();
                return;
            }

            // Donner le focus système à notre fenêtre.
            nint ourWindow = new WindowInteropHelper(this).Handle;
            // Win32 focus goes to the window first; WPF keyboard focus on the field follows.
            if (ourWindow != IntPtr.Zero) User32.SetFocus(ourWindow);

            textBox.Focus();

            // Si le focus n'a vraiment pas bougé, secours : clic dans le champ.
            if (FocusSystemeSurNotreFenetre())
            {
                textBox.SelectAll();
                return;
            }

            // Last resort: a synthetic mouse click in the field.
            CliquerDansChamp();
        }

        private void CliquerDansChamp()
        {
            // A field with no size has not been laid out, and its centre would not be on screen.
            if (textBox.ActualWidth < 1 || textBox.ActualHeight < 1)
                return;

            // PointToScreen throws when the visual has no PresentationSource, so that case is left
            // before the call.
            if (PresentationSource.FromVisual(textBox) == null)
                return;

            // The click point is the centre of the field: a 200 × 24 box gives (100, 12) relative
            // to its top-left corner, then converted to screen pixels.
            Point clientPoint = new Point(textBox.ActualWidth / 2, textBox.ActualHeight / 2);
            Point screenPoint = textBox.PointToScreen(clientPoint);

            // 1) Curseur vers le champ (on restaure juste après)
            GetCursorPos(out POINT oldPos);
            // The cast truncates the fraction of a pixel, which still lands inside any field wider
            // than one pixel.
            User32.SetCursorPos((int)screenPoint.X, (int)screenPoint.Y);

            // 2) Clic gauche
            User32.mouse_event(2, 0, 0, 0, 0); // MOUSEEVENTF_LEFTDOWN
            User32.mouse_event(4, 0, 0, 0, 0); // MOUSEEVENTF_LEFTUP

            // 3) Restaurer le curseur
            User32.SetCursorPos(oldPos.X, oldPos.Y);

            // 4) Laisser WPF traiter le clic puis vérifier le focus
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            // Single-shot: the first tick stops the timer. The 80 ms wait gives WPF time to handle
            // the click before focus is checked again.
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (FocusSystemeSurNotreFenetre())
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
            };
            timer.Start();
        }

        // Touche Entrée dans le champ de recherche : si le texte saisi est vide, remettre le focus
        // sur l'Ordonnancier en l'activant puis en déclenchant la touche Escape (même séquence que
        // sur le bouton "Retour à l'Ordonnancier" du footer). Sinon la recherche suit son cours.
        private void OnSearchPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // PreviewKeyDown runs before the TextBox handles Enter, so the key can still be
            // swallowed here.
            if (e.Key != System.Windows.Input.Key.Enter) return;
            if (!string.IsNullOrWhiteSpace(textBox?.Text)) return;
            if (!(DataContext is ChifaIntegreViewModel viewModel)) return;
            // Si des éléments sont déjà sélectionnés, on conserve le comportement actuel.
            if (viewModel.LigneSortieViewModel?.ProjectedEntities?.Count > 0) return;

            try
            {
                // 1. Activer Open eDAMAN.
                nint ourHwnd = ChifaContext.app?.MainWindowHandle ?? 0;
                if (ourHwnd != 0) User32.SetForegroundWindow(ourHwnd);

                // 2. Remettre le focus dans la grille de l'Ordonnancier (tb_medic).
                var ordCtrl = new HWndControl(ChifaContext.ChifaMainWindow, "tb_medic", false);
                if (ordCtrl.Hwnd != 0) User32.SetFocus(ordCtrl.Hwnd);

                // 3. Déclencher la touche Escape sur tb_medic.
                User32.keybd_event(0x1B, 0, 0, IntPtr.Zero);               // VK_ESCAPE down
                User32.keybd_event(0x1B, 0, 0x0002 /*KEYEVENTF_KEYUP*/, IntPtr.Zero); // up
            }
            catch
            {
                // En cas d'échec (fenêtre absente, process tué...), on laisse Entrée vivre normalement.
                return;
            }

            // Enter is marked handled only when the whole sequence ran without an exception.
            e.Handled = true;
        }

        private void AfterLoadedHandler(object sender, RoutedEventArgs e)
        {
            if (DataContext is ChifaIntegreViewModel)
            {
                // Removing before adding keeps a single subscription when Loaded fires more than
                // once.
                ChifaCRUD.CodeBarreInputRequested -= CodeBarreInputRequestedHandler;
                ChifaCRUD.CodeBarreInputRequested += CodeBarreInputRequestedHandler;
            }

            // Touche Entrée sur champ vide -> focus revient à l'Ordonnancier (cf. OnSearchPreviewKeyDown).
            textBox = VisualTreeHelpers.FindVisualChildByName<TextBox>(
                MultiLevelSearchContentControl, "SearchTextBox");
            if (textBox != null)
            {
                textBox.PreviewKeyDown -= OnSearchPreviewKeyDown;
                textBox.PreviewKeyDown += OnSearchPreviewKeyDown;
            }

            // Le champ suit l'état d'activation des détails de facture.
            ChifaContext.DetailsFactureEnabledChanged -= OnDetailsFactureEnabledChanged;
            ChifaContext.DetailsFactureEnabledChanged += OnDetailsFactureEnabledChanged;
            // The event reports only changes, so the current state is applied at once.
            AppliquerEtatActivation(ChifaContext.IsDetailsFactureEnabled);

            // First focus attempt on load. The handler queues it on the dispatcher, so it runs
            // after loading completes.
            CodeBarreInputRequestedHandler(sender, e);
        }
    }
}
