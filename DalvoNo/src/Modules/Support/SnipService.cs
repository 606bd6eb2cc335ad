/*
 * Lets the user pick a screen area and returns it as PNG bytes. CaptureRegion opens a modal,
 * tinted, borderless window over the whole virtual desktop and follows a press, drag and release
 * of the left button. It draws a red frame while dragging and converts the chosen area to device
 * pixels on release. Only after ShowDialog has returned does CopierEcran copy those pixels from
 * the screen with GDI BitBlt into a memory bitmap and encode it as PNG.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace DalvoNo.Modules.Support;

/// <summary>
/// Capture d'une zone de l'écran pour <see cref="SignalerProblemeViewModel"/> : un voile couvre
/// tous les écrans, l'opérateur trace un rectangle à la souris (Échap annule) et la zone est
/// copiée de l'écran en PNG. <c>null</c> quand la capture est annulée.
/// </summary>
public static class SnipService
{
    public static byte[]? CaptureRegion()
    {
        // Alpha 60 of 255 gives a light dark tint. The VirtualScreen bounds make the window cover
        // every monitor. AllowsTransparency requires WindowStyle.None.
        var voile = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), Topmost = true, ShowInTaskbar = false,
            Cursor = Cursors.Cross,
            Left = SystemParameters.VirtualScreenLeft, Top = SystemParameters.VirtualScreenTop,
            Width = SystemParameters.VirtualScreenWidth, Height = SystemParameters.VirtualScreenHeight
        };
        var cadre = new Rectangle { Stroke = Brushes.Red, StrokeThickness = 2 };
        // A transparent, rather than null, background makes the whole canvas hit-testable, so
        // mouse positions can be measured against it everywhere in the window.
        var surface = new Canvas { Background = Brushes.Transparent, Children = { cadre } };
        voile.Content = surface;

        // State shared by the handlers: debut is the press point, zone the dragged area in WPF
        // units relative to the canvas, and pixels the final area in screen pixels. pixels stays
        // Empty unless the release handler accepts the zone.
        Point debut = default;
        Rect zone = Rect.Empty;
        Int32Rect pixels = Int32Rect.Empty;
        // Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        // return that value.
        voile.KeyDown += (_, e) => { if (e.Key == Key.Escape) voile.DialogResult = false; };
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to the window even when
        // the pointer leaves it. IsMouseCaptured then marks a drag in progress.
        voile.MouseLeftButtonDown += (_, e) => { debut = e.GetPosition(surface); voile.CaptureMouse(); };
        voile.MouseMove += (_, e) =>
        {
            if (!voile.IsMouseCaptured) return;
            // A Rect built from two corners normalises them, so dragging up or left still gives a
            // positive size. For example, a drag from (200,150) to (100,50) gives X=100, Y=50,
            // Width=100, Height=100.
            zone = new Rect(debut, e.GetPosition(surface));
            Canvas.SetLeft(cadre, zone.X);
            Canvas.SetTop(cadre, zone.Y);
            cadre.Width = zone.Width;
            cadre.Height = zone.Height;
        };
        voile.MouseLeftButtonUp += (_, _) =>
        {
            voile.ReleaseMouseCapture();
            // A click without movement leaves zone Empty, whose Width and Height are negative
            // infinity, so it is cancelled like any area under 3 units on a side.
            if (zone.Width < 3 || zone.Height < 3) { voile.DialogResult = false; return; }
            // PointToScreen rend des pixels de l'écran ; la taille, en unités WPF, suit la mise à l'échelle.
            var versPixels = PresentationSource.FromVisual(voile)!.CompositionTarget!.TransformToDevice;
            // Only the top-left corner goes through PointToScreen. The size is scaled by M11 and
            // M22, the horizontal and vertical device scale. At 150% scaling, a 200×100 zone
            // becomes 300×150 pixels.
            var coin = voile.PointToScreen(zone.TopLeft);
            // The int casts truncate toward zero, so fractional pixels at the position and size
            // are dropped.
            pixels = new Int32Rect((int)coin.X, (int)coin.Y,
                (int)(zone.Width * versPixels.M11), (int)(zone.Height * versPixels.M22));
            voile.DialogResult = true;
        };
        // Escape, an area that is too small, or any other way of closing the window gives false or
        // null, and the method returns null.
        if (voile.ShowDialog() != true) return null;
        return CopierEcran(pixels);
    }

    /// <summary>Copie d'une zone de l'écran (pixels physiques) par GDI, encodée en PNG.</summary>
    private static byte[] CopierEcran(Int32Rect r)
    {
        // GetDC with a null window handle gives a device context for the whole screen. The memory
        // DC and the bitmap are created compatible with it, at the size of the requested area.
        IntPtr ecran = GetDC(IntPtr.Zero);
        IntPtr memoire = CreateCompatibleDC(ecran);
        IntPtr bitmap = CreateCompatibleBitmap(ecran, r.Width, r.Height);
        // The bitmap must be selected into the memory DC to receive the copy. The object it
        // replaces is kept so it can be selected back before the bitmap is deleted.
        IntPtr ancien = SelectObject(memoire, bitmap);
        try
        {
            // The source coordinates are screen pixels from CaptureRegion, and the copy lands at
            // the bitmap origin. CaptureBlt also includes layered windows.
            BitBlt(memoire, 0, 0, r.Width, r.Height, ecran, r.X, r.Y, SrcCopy | CaptureBlt);
            // The image is encoded and the bytes returned before finally runs, so the GDI bitmap
            // is still alive while it is read.
            var image = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            var encodeur = new PngBitmapEncoder();
            encodeur.Frames.Add(BitmapFrame.Create(image));
            using var flux = new MemoryStream();
            encodeur.Save(flux);
            return flux.ToArray();
        }
        finally
        {
            // Cleanup in dependency order: first restore the previous object so the bitmap is no
            // longer selected, then delete the bitmap and the memory DC. The screen DC from GetDC
            // is released with ReleaseDC, not deleted.
            SelectObject(memoire, ancien);
            DeleteObject(bitmap);
            DeleteDC(memoire);
            ReleaseDC(IntPtr.Zero, ecran);
        }
    }

    /// <summary>
    /// Raster operation codes for BitBlt: SRCCOPY copies the source pixels as they are, and
    /// CAPTUREBLT is combined with it by bitwise or.
    /// </summary>
    private const int SrcCopy = 0x00CC0020;
    private const int CaptureBlt = 0x40000000;

    /// <summary>
    /// Platform calls used only by CopierEcran. Handles are passed as IntPtr.
    /// </summary>
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hDc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hDc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hDc, IntPtr hObject);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr hDest, int x, int y, int width, int height,
        IntPtr hSource, int xSource, int ySource, int rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr hObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hDc);
}
