/*
 * Scales the whole UI to the window size against a 1920×1010 baseline, multiplied by a user zoom.
 * SizeChanged on the driver host feeds Update, which stores the size and calls Apply. Apply
 * updates one shared ScaleTransform used as LayoutTransform by scaled elements, and publishes a
 * frozen copy as an application resource. Consumer windows attach the same transform when they
 * load.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DalvoNo.Modules.Core.Behaviors;

public static class UiScale
{
    public const string ResourceKey = "Ui.ScaleTransform";
    public const double BaselineWidth = 1920d;
    public const double BaselineHeight = 1010d;
    public const double MinScale = 0.65;
    public const double MaxScale = 1.5;
    public const double MinUserZoom = 0.8;
    public const double MaxUserZoom = 1.3;
    public const double UserZoomStep = 0.1;

    private static double _lastWidth;
    private static double _lastHeight;
    private static double _userZoom = 1d;

    public static ScaleTransform Transform { get; } = new ScaleTransform(1d, 1d);

    public static double Current => Transform.ScaleX;

    public static double UserZoom => _userZoom;

    public static void SetUserZoom(double zoom)
    {
        // A NaN or non-positive zoom resets to 1 before clamping to 0.8–1.3.
        if (double.IsNaN(zoom) || zoom <= 0d)
        {
            zoom = 1d;
        }
        zoom = Math.Max(MinUserZoom, Math.Min(MaxUserZoom, zoom));
        _userZoom = zoom;
        Apply();
    }

    public static void AttachDriver(FrameworkElement sizeHost, FrameworkElement scaledChild)
    {
        scaledChild.LayoutTransform = Transform;
        sizeHost.SizeChanged += (s, e) => Update(e.NewSize.Width, e.NewSize.Height);
    }

    public static void AttachConsumer(Window window)
    {
        window.Loaded += (s, e) =>
        {
            if (window.Content is FrameworkElement content
                && Transform.CheckAccess()
                && content.LayoutTransform != Transform)
            {
                content.LayoutTransform = Transform;
            }
        };
    }

    public static void PublishResource()
    {
        if (Application.Current == null) return;

        // The copy is frozen so resource users can read it, while the live Transform stays mutable
        // for Apply.
        var snapshot = new ScaleTransform(Transform.ScaleX, Transform.ScaleY);
        snapshot.Freeze();
        Application.Current.Resources[ResourceKey] = snapshot;
    }

    private static void Update(double width, double height)
    {
        if (width <= 0d || height <= 0d) return;

        _lastWidth = width;
        _lastHeight = height;
        Apply();
    }

    private static void Apply()
    {
        // Until a size is known, only the current scale (1 initially) is published.
        if (_lastWidth <= 0d || _lastHeight <= 0d)
        {
            PublishResource();
            return;
        }

        // Example: a 1280×720 host gives min(0.667, 0.713) = 0.667, and with zoom 1.2 that becomes
        // 0.8. Scales within 0.02 of 1 snap to 1, and changes under 0.001 are ignored.
        double scale = Math.Min(_lastWidth / BaselineWidth, _lastHeight / BaselineHeight) * _userZoom;
        scale = Math.Max(MinScale, Math.Min(MaxScale, scale));
        if (Math.Abs(scale - 1d) < 0.02)
        {
            scale = 1d;
        }
        if (Math.Abs(scale - Transform.ScaleX) < 0.001) return;

        Transform.ScaleX = scale;
        Transform.ScaleY = scale;
        PublishResource();
    }
}
