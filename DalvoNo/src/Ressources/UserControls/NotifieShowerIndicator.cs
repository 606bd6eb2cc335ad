using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalvoNo.Ressources.UserControls;

/// <summary>
/// Encadre son contenu de NotifHighBrush quand IsNotifHigh est vrai.
/// </summary>
public class NotifieShowerIndicator : Border
{
    public static readonly DependencyProperty IsNotifHighProperty = DependencyProperty.Register(
        nameof(IsNotifHigh), typeof(bool), typeof(NotifieShowerIndicator),
        new PropertyMetadata(false, (d, e) =>
        {
            var b = (NotifieShowerIndicator)d;
            b.BorderBrush = e.NewValue is true ? b.TryFindResource("NotifHighBrush") as Brush : null;
            b.BorderThickness = new Thickness(e.NewValue is true ? 1 : 0);
        }));

    public bool IsNotifHigh
    {
        get => (bool)GetValue(IsNotifHighProperty);
        set => SetValue(IsNotifHighProperty, value);
    }
}
