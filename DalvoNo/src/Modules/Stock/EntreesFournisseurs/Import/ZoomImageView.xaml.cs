/*
 * Shows an image whose layout transform combines a shared ScaleTransform and RotateTransform, so
 * zoom and rotation also resize the scroll extent. Every zoom path (toolbar buttons, keys, Ctrl +
 * wheel and the slider) ends in SetScale, which clamps the value and mirrors it into the label,
 * badge and slider. Rotation, crop and source changes queue FitToWindow at ContextIdle, so it runs
 * after layout has measured the new state. A left-drag pans through scroll offsets, except in the
 * view model's crop mode, where drags draw a rectangle on the overlay canvas. Apply maps that
 * rectangle to source pixels and hands it to ZoomImageViewModel.ApplyCrop.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

/// <summary>
/// Image preview dialog with click-drag pan, Ctrl + mouse-wheel and buttons to zoom.
///
/// Keyboard shortcuts:
///   +           zoom in
///   -           zoom out
///   0           reset to 100 %
///   F           fit to window
///   R           rotate right
///   Shift + R   rotate left
///   C           toggle crop mode
///   Esc         cancel crop
/// </summary>
public partial class ZoomImageView : UserControl
{
    /// <summary>
    /// Zoom is multiplicative and clamped to 10 %–800 %: starting at 1.0, two zoom-ins give 1.2 and
    /// then 1.44, and each zoom-out divides by 1.2.
    /// </summary>
    private const double MinScale = 0.10;
    private const double MaxScale = 8.0;
    private const double ZoomStep = 1.2;

    /// <summary>
    /// Set only while SetScale writes the slider, so the ValueChanged handler does not feed the
    /// slider value back into SetScale.
    /// </summary>
    private bool _suppressSliderSync;

    /// <summary>
    /// Null when no pan is in progress; while dragging it holds the press point, and _scrollOrigin
    /// holds the scroll offsets captured at that press.
    /// </summary>
    private Point? _panOrigin;
    private Point _scrollOrigin;

    // Crop drag state
    private Point? _cropDragOrigin;

    /// <summary>
    /// These are applied as a LayoutTransform rather than a render transform, so the ScrollViewer
    /// sees the zoomed and rotated size and sizes its scrollbars to match.
    /// </summary>
    private readonly ScaleTransform ImageScale = new(1.0, 1.0);
    private readonly RotateTransform ImageRotate = new(0);

    public ZoomImageView()
    {
        InitializeComponent();

        var group = new TransformGroup();
        group.Children.Add(ImageScale);
        group.Children.Add(ImageRotate);
        ZoomedImage.LayoutTransform = group;

        ZoomSlider.ValueChanged += ZoomSlider_ValueChanged;

        // Watches Image.Source on this element, so replacing the bitmap refreshes the labels and
        // then refits once layout has measured the new image.
        var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            Image.SourceProperty, typeof(Image));
        descriptor.AddValueChanged(ZoomedImage, delegate
        {
            UpdateMetadata();
            Dispatcher.BeginInvoke(new Action(FitToWindow),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        });

        Loaded += delegate
        {
            FitToWindow();
            // Receive scroll-wheel/key events without requiring a click first.
            Focus();
        };

        // Allow the host UserControl to accept focus + receive keyboard events.
        Focusable = true;
        KeyDown += OnKeyDown;
    }

    #region toolbar click handlers

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ApplyZoom(ZoomStep);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(1.0 / ZoomStep);
    private void Reset_Click(object sender, RoutedEventArgs e) => SetScale(1.0);
    private void Fit_Click(object sender, RoutedEventArgs e) => FitToWindow();

    private void RotateLeft_Click(object sender, RoutedEventArgs e) => Rotate(-90);
    private void RotateRight_Click(object sender, RoutedEventArgs e) => Rotate(90);

    #endregion

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressSliderSync) return;
        SetScale(e.NewValue / 100.0);
    }

    private void ApplyZoom(double factor)
    {
        // The product is clamped here, and SetScale clamps again: at 8.0, a zoom-in gives 9.6,
        // which becomes 8.0.
        double target = Math.Max(MinScale, Math.Min(MaxScale, ImageScale.ScaleX * factor));
        SetScale(target);
    }

    private void SetScale(double scale)
    {
        scale = Math.Max(MinScale, Math.Min(MaxScale, scale));
        ImageScale.ScaleX = scale;
        ImageScale.ScaleY = scale;

        // The scale is already applied, so a missing named element only skips the text and slider
        // sync.
        if (ZoomLabel is null || ZoomBadge is null || ZoomSlider is null) return;
        // The "0" format rounds to a whole percent, so a scale of 1.44 shows as "144%".
        string text = (scale * 100.0).ToString("0") + "%";
        ZoomLabel.Text = text;
        ZoomBadge.Text = text;

        _suppressSliderSync = true;
        ZoomSlider.Value = scale * 100.0;
        _suppressSliderSync = false;
    }

    private void Rotate(double deltaAngle)
    {
        // The modulo keeps the sign of the sum: rotating left from 0 gives -90, and 270 + 90 gives
        // 0.
        ImageRotate.Angle = (ImageRotate.Angle + deltaAngle) % 360.0;

        // Notify the ViewModel so IsModified reflects a pure rotation. Defer to the
        // dispatcher so the layout transform has applied before FitToWindow reads
        // ActualWidth/Height.
        if (DataContext is ZoomImageViewModel vm) vm.RotationAngle = ImageRotate.Angle;

        Dispatcher.BeginInvoke(new Action(FitToWindow),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void FitToWindow()
    {
        if (ZoomedImage.Source is not System.Windows.Media.Imaging.BitmapSource bmp) return;

        // ViewportWidth and ViewportHeight are 0 before the first layout pass, so the control's
        // actual size is used instead.
        double viewportWidth = ImageScrollViewer.ViewportWidth > 0
            ? ImageScrollViewer.ViewportWidth : ImageScrollViewer.ActualWidth;
        double viewportHeight = ImageScrollViewer.ViewportHeight > 0
            ? ImageScrollViewer.ViewportHeight : ImageScrollViewer.ActualHeight;
        if (viewportWidth <= 0 || viewportHeight <= 0) return;
        if (bmp.PixelWidth <= 0 || bmp.PixelHeight <= 0) return;

        // Leaves an 80-unit margin. A viewport smaller than 80 goes negative and yields a negative
        // scale, which SetScale then raises to 0.10.
        viewportWidth -= 80;
        viewportHeight -= 80;

        // Counts quarter turns and swaps width and height when the count is odd: -90 or 270 swaps,
        // while 180 does not.
        bool rotated = ((int)Math.Abs(ImageRotate.Angle) / 90) % 2 == 1;
        double bmpW = rotated ? bmp.Height : bmp.Width;
        double bmpH = rotated ? bmp.Width : bmp.Height;

        // The smaller ratio makes both sides fit: a 1000×800 area and a 2000×1000 image give
        // min(0.5, 0.8) = 0.5.
        double scale = Math.Min(viewportWidth / bmpW, viewportHeight / bmpH);
        SetScale(scale);
    }

    private void UpdateMetadata()
    {
        if (ZoomedImage.Source is System.Windows.Media.Imaging.BitmapSource bmp)
        {
            DimensionsRun.Text = $"{bmp.PixelWidth} × {bmp.PixelHeight} px";
        }
        else
        {
            DimensionsRun.Text = "—";
        }

        // The size shown is the length of the view model's byte array, not of the decoded bitmap.
        if (DataContext is ZoomImageViewModel vm && vm.Image is { } bytes)
        {
            SizeRun.Text = FormatBytes(bytes.LongLength);
        }
        else
        {
            SizeRun.Text = "—";
        }
    }

    private static string FormatBytes(long bytes)
    {
        // Uses binary units: 1536 bytes gives "1.5 KB", and 2,621,440 bytes gives "2.5 MB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / 1048576.0:0.##} MB";
    }

    // ── load + pan + zoom interactions ────────────────────────────────────────

    private void ImageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl with no other modifier zooms; any other wheel input is left to scroll
        // normally.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;

        ApplyZoom(e.Delta > 0 ? ZoomStep : 1.0 / ZoomStep);
        // Marking the event handled stops the ScrollViewer from also scrolling on the same wheel
        // turn.
        e.Handled = true;
    }

    private void ImageScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Disable panning while cropping — the crop overlay owns the mouse.
        if (DataContext is ZoomImageViewModel vm && vm.IsCropMode) return;

        // Pan state is recorded relative to the scroll viewer, and mouse capture keeps move events
        // arriving when the pointer leaves it.
        _panOrigin = e.GetPosition(ImageScrollViewer);
        _scrollOrigin = new Point(ImageScrollViewer.HorizontalOffset, ImageScrollViewer.VerticalOffset);
        ImageScrollViewer.Cursor = Cursors.SizeAll;
        ImageScrollViewer.CaptureMouse();
        // Steal keyboard focus from any button that might be lingering so the
        // keyboard shortcuts work right after a drag.
        Focus();
    }

    private void ImageScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _panOrigin = null;
        ImageScrollViewer.Cursor = Cursors.Arrow;
        ImageScrollViewer.ReleaseMouseCapture();
    }

    private void ImageScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_panOrigin is not { } origin || e.LeftButton != MouseButtonState.Pressed) return;

        var current = e.GetPosition(ImageScrollViewer);
        double dx = current.X - origin.X;
        double dy = current.Y - origin.Y;

        // Offsets move opposite to the drag so the content follows the pointer: dragging 50 right
        // from offset 200 scrolls to 150.
        ImageScrollViewer.ScrollToHorizontalOffset(_scrollOrigin.X - dx);
        ImageScrollViewer.ScrollToVerticalOffset(_scrollOrigin.Y - dy);
    }

    // ── Crop overlay interactions ────────────────────────────────────────────

    private void CropCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Starts a zero-size rectangle at the press point and captures the mouse. Marking the
        // event handled stops it from bubbling further.
        _cropDragOrigin = e.GetPosition(CropCanvas);
        Canvas.SetLeft(CropRect, _cropDragOrigin.Value.X);
        Canvas.SetTop(CropRect, _cropDragOrigin.Value.Y);
        CropRect.Width = 0;
        CropRect.Height = 0;
        CropCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void CropCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_cropDragOrigin is not { } origin || e.LeftButton != MouseButtonState.Pressed) return;

        var current = e.GetPosition(CropCanvas);
        // Normalises the corners so a drag works in any direction: origin (100,100) and current
        // (40,160) give x 40, y 100, width 60, height 60.
        double x = Math.Min(origin.X, current.X);
        double y = Math.Min(origin.Y, current.Y);
        double width = Math.Abs(current.X - origin.X);
        double height = Math.Abs(current.Y - origin.Y);

        Canvas.SetLeft(CropRect, x);
        Canvas.SetTop(CropRect, y);
        CropRect.Width = width;
        CropRect.Height = height;
    }

    private void CropCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The rectangle stays on screen after release so it can be confirmed with Apply.
        _cropDragOrigin = null;
        CropCanvas.ReleaseMouseCapture();
        // Don't auto-apply — the user clicks Apply explicitly to confirm.
    }

    private void ApplyCrop_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ZoomImageViewModel vm) return;
        // Rectangles under 4 units in either direction are ignored, first in canvas units and
        // again after mapping to source pixels.
        if (CropRect.Width < 4 || CropRect.Height < 4) return;

        // Map the canvas-pixel rect onto source-pixel coordinates.
        var cropRect = MapCropRectToSourcePixels();
        if (cropRect.Width < 4 || cropRect.Height < 4) return;

        vm.ApplyCrop(cropRect);

        // Clears the overlay and refits after the view model has replaced the image bytes.
        ResetCropRect();
        Dispatcher.BeginInvoke(new Action(FitToWindow),
            System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void ResetCropRect()
    {
        Canvas.SetLeft(CropRect, 0);
        Canvas.SetTop(CropRect, 0);
        CropRect.Width = 0;
        CropRect.Height = 0;
    }

    /// <summary>
    /// Translate the on-screen crop rectangle into source-bitmap pixel coordinates.
    /// Uses visual-space transforms so every layer between the bitmap and the
    /// overlay (ScaleTransform, RotateTransform, LayoutTransform, MainWindow
    /// LayoutTransform, DPI virtualisation) is accounted for.
    /// </summary>
    private Int32Rect MapCropRectToSourcePixels()
    {
        if (ZoomedImage.Source is not System.Windows.Media.Imaging.BitmapSource src)
            return Int32Rect.Empty;
        if (src.PixelWidth <= 0 || src.PixelHeight <= 0)
            return Int32Rect.Empty;

        double left = Canvas.GetLeft(CropRect);
        double top = Canvas.GetTop(CropRect);
        double width = CropRect.Width;
        double height = CropRect.Height;

        // Project both corners of the source bitmap into overlay-canvas coordinates.
        // This is what WPF's TransformToAncestor / TransformToVisual handles
        // correctly for rotated, scaled, MainWindow-zoomed layouts.
        Point imgOrigin, imgFar;
        try
        {
            // If the two elements share no visual ancestor the call throws. The catch returns
            // Int32Rect.Empty, whose zero size fails the caller's 4-pixel check.
            var tv = ZoomedImage.TransformToVisual(CropCanvas);
            imgOrigin = tv.Transform(new Point(0, 0));
            imgFar = tv.Transform(new Point(src.Width, src.Height));
        }
        catch
        {
            return Int32Rect.Empty;
        }

        double overlayW = imgFar.X - imgOrigin.X;
        double overlayH = imgFar.Y - imgOrigin.Y;
        if (overlayW <= 0 || overlayH <= 0) return Int32Rect.Empty;

        // Overlay units per source pixel: an image drawn 500 wide from 2000 px gives 0.25, so a
        // crop left of 150 with the image origin at 50 maps to (150 - 50) / 0.25 = 400 px.
        double scaleX = overlayW / src.PixelWidth;
        double scaleY = overlayH / src.PixelHeight;

        double cropXSrc = (left - imgOrigin.X) / scaleX;
        double cropYSrc = (top - imgOrigin.Y) / scaleY;
        double cropWSrc = width / scaleX;
        double cropHSrc = height / scaleY;

        // The result is only rounded, not bounded, and may fall partly outside the bitmap;
        // CropJpeg in the view model clamps it to the source size.
        return new Int32Rect(
            (int)Math.Round(cropXSrc),
            (int)Math.Round(cropYSrc),
            (int)Math.Round(cropWSrc),
            (int)Math.Round(cropHSrc));
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Main-keyboard and numeric-keypad keys are treated alike for zoom and reset.
            case Key.OemPlus:
            case Key.Add:
                ApplyZoom(ZoomStep);
                e.Handled = true;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                ApplyZoom(1.0 / ZoomStep);
                e.Handled = true;
                break;
            case Key.D0:
            case Key.NumPad0:
                SetScale(1.0);
                e.Handled = true;
                break;
            case Key.F:
                FitToWindow();
                e.Handled = true;
                break;
            case Key.R:
                // Shift with no other modifier rotates left; R alone or with other modifiers
                // rotates right.
                Rotate(Keyboard.Modifiers == ModifierKeys.Shift ? -90 : 90);
                e.Handled = true;
                break;
            case Key.C:
                // C is marked handled even when no ZoomImageViewModel is attached.
                if (DataContext is ZoomImageViewModel vm1)
                    vm1.ToggleCropCommand.Execute();
                e.Handled = true;
                break;
            case Key.Escape:
                // Escape is consumed only while cropping; otherwise it stays unhandled and can
                // reach other handlers.
                if (DataContext is ZoomImageViewModel vm3 && vm3.IsCropMode)
                {
                    vm3.CancelCropCommand.Execute();
                    e.Handled = true;
                }
                break;
        }
    }
}
