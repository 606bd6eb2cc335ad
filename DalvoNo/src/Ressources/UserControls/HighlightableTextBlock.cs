using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Ressources.UserControls;

/// <summary>
/// Texte surligné quand la valeur sélectionnée (SelectingBinding) est la sienne (SelectingBindingValue).
/// </summary>
public class HighlightableTextBlock : TextBlock
{
    public static readonly DependencyProperty SelectingBindingProperty = DependencyProperty.Register(
        nameof(SelectingBinding), typeof(object), typeof(HighlightableTextBlock), new PropertyMetadata(null, Surligner));

    public static readonly DependencyProperty SelectingBindingValueProperty = DependencyProperty.Register(
        nameof(SelectingBindingValue), typeof(object), typeof(HighlightableTextBlock), new PropertyMetadata(null, Surligner));

    public object SelectingBinding
    {
        get => GetValue(SelectingBindingProperty);
        set => SetValue(SelectingBindingProperty, value);
    }

    public object SelectingBindingValue
    {
        get => GetValue(SelectingBindingValueProperty);
        set => SetValue(SelectingBindingValueProperty, value);
    }

    private static void Surligner(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var t = (HighlightableTextBlock)d;
        if (t.SelectingBinding is not null && Equals(t.SelectingBinding, t.SelectingBindingValue))
            t.Background = SystemColors.HighlightBrush;
        else
            t.ClearValue(BackgroundProperty);
    }
}
