/*
 * Shows a pill badge whose three brushes come from BadgePalette.Resolve for the current Variant
 * and are kept in dependency properties whose setters are private. A change to Variant re-resolves
 * those brushes. A change to Icon recomputes HasIcon. BadgeModel is a plain holder for the same
 * variant, text and icon values, with no link to the control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalvoNo.Ressources.Controls;

public partial class Badge : UserControl
{
    public Badge()
    {
        InitializeComponent();
        // Change callbacks do not run for default values (Gray, null Icon), so the brushes and
        // HasIcon are computed once here; without these calls a badge left at its defaults would
        // have null pill brushes.
        ApplyVariant();
        UpdateHasIcon();
    }

    #region Variant

    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(BadgeVariant), typeof(Badge),
            new PropertyMetadata(BadgeVariant.Gray, (d, e) => ((Badge)d).ApplyVariant()));

    public BadgeVariant Variant
    {
        get => (BadgeVariant)GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    #endregion

    #region Icon (PathGeometry data)

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(Badge),
            new PropertyMetadata(null, (d, e) => ((Badge)d).UpdateHasIcon()));

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    #endregion

    #region Text

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(Badge));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    #endregion

    #region Resolved visuals (pill colors & type)

    public static readonly DependencyProperty PillBackgroundProperty =
        DependencyProperty.Register(nameof(PillBackground), typeof(Brush), typeof(Badge));

    public Brush PillBackground
    {
        get => (Brush)GetValue(PillBackgroundProperty);
        // The setter is private; inside this class only ApplyVariant assigns this value.
        private set => SetValue(PillBackgroundProperty, value);
    }

    public static readonly DependencyProperty PillBorderBrushProperty =
        DependencyProperty.Register(nameof(PillBorderBrush), typeof(Brush), typeof(Badge));

    public Brush PillBorderBrush
    {
        get => (Brush)GetValue(PillBorderBrushProperty);
        private set => SetValue(PillBorderBrushProperty, value);
    }

    public static readonly DependencyProperty PillForegroundProperty =
        DependencyProperty.Register(nameof(PillForeground), typeof(Brush), typeof(Badge));

    public Brush PillForeground
    {
        get => (Brush)GetValue(PillForegroundProperty);
        private set => SetValue(PillForegroundProperty, value);
    }

    public static readonly DependencyProperty HasIconProperty =
        DependencyProperty.Register(nameof(HasIcon), typeof(bool), typeof(Badge),
            new PropertyMetadata(false));

    public bool HasIcon
    {
        get => (bool)GetValue(HasIconProperty);
        private set => SetValue(HasIconProperty, value);
    }

    /// <summary>
    /// Null and "" both give false, but a whitespace-only string such as " " gives true.
    /// </summary>
    private void UpdateHasIcon() => HasIcon = !string.IsNullOrEmpty(Icon);

    #endregion

    private void ApplyVariant()
    {
        BadgePalette.BadgeColors colors = BadgePalette.Resolve(Variant);
        PillBackground = colors.Background;
        PillBorderBrush = colors.Border;
        PillForeground = colors.Foreground;
    }
}

/// <summary>
/// Model class for Badge.
/// </summary>
public class BadgeModel
{
    public BadgeModel() { }

    /// <summary>
    /// Icon may be left out and then stays null, while text is required by this overload.
    /// </summary>
    public BadgeModel(BadgeVariant variant, string text, string? icon = null)
    {
        Variant = variant;
        Text = text;
        Icon = icon;
    }

    public BadgeVariant Variant { get; set; }
    public string? Icon { get; set; }
    public string? Text { get; set; }
}
