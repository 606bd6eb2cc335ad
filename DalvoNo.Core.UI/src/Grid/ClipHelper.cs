using System.Windows;
using System.Windows.Media;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Détoure un élément selon un rayon d'arrondi : un Clip rectangulaire arrondi est posé sur
/// l'élément et recalculé à chaque changement de taille.
/// </summary>
public static class ClipHelper
{
    public static readonly DependencyProperty ClipRadiusProperty =
        DependencyProperty.RegisterAttached(
            "ClipRadius",
            typeof(CornerRadius),
            typeof(ClipHelper),
            new PropertyMetadata(default(CornerRadius), OnClipRadiusChanged));

    public static CornerRadius GetClipRadius(DependencyObject element) =>
        (CornerRadius)element.GetValue(ClipRadiusProperty);

    public static void SetClipRadius(DependencyObject element, CornerRadius value) =>
        element.SetValue(ClipRadiusProperty, value);

    private static void OnClipRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Elements that are not a FrameworkElement have no size or SizeChanged event, so the
        // radius is kept but has no effect.
        if (d is not FrameworkElement element)
        {
            return;
        }

        // Detaching before attaching keeps exactly one SizeChanged handler, however many times the
        // radius changes on the same element.
        element.SizeChanged -= OnSizeChanged;
        element.SizeChanged += OnSizeChanged;
        Apply(element);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e) => Apply((FrameworkElement)sender);

    private static void Apply(FrameworkElement element)
    {
        // Before layout, or when collapsed, the size is zero; no clip is set, and the next
        // SizeChanged will apply it.
        if (element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            element.Clip = null;
            return;
        }

        // Un seul rayon : celui du coin haut-gauche s'applique aux quatre coins.
        var radius = GetClipRadius(element).TopLeft;
        var geometry = new RectangleGeometry(
            new Rect(0, 0, element.ActualWidth, element.ActualHeight),
            radius,
            radius);
        // The geometry is frozen because it is rebuilt on every resize and never changed
        // afterwards.
        geometry.Freeze();
        element.Clip = geometry;
    }
}
