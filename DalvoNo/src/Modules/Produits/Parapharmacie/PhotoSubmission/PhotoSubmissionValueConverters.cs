namespace DalvoNo.Modules.Produits.Parapharmacie.PhotoSubmission;

using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

/// <summary>
/// Convertisseur d'action (string : "reused", "created"…)
/// vers un Brush de couleur de fond.
/// </summary>
public class ActionToBrushConverter : IValueConverter
{
    /// <summary>
    /// Null or any value that is not a string gets the neutral fallback brush. A new brush is
    /// created on every call.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return (value as string) switch
        {
            "reused"  => new SolidColorBrush(Color.FromRgb(0xF0, 0xFD, 0xF4)),
            "created" => new SolidColorBrush(Color.FromRgb(0xEF, 0xF6, 0xFF)),
            _         => new SolidColorBrush(Color.FromRgb(0xF9, 0xFA, 0xFB))
        };
    }

    /// <summary>
    /// Bindings using these converters are one-way. Writes back to the source are ignored.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Convertisseur d'action (string : "reused", "created"…)
/// vers un Brush de couleur du texte secondaire.
/// </summary>
public class ActionToTextBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The keys must match the ones in ActionToBrushConverter so that the text and background
        // colours stay paired for each action.
        return (value as string) switch
        {
            "reused"  => new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A)),
            "created" => new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)),
            _         => new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80))
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Visible quand la valeur n'est pas vide (chaîne non vide, entier > 0, objet non nul).
/// Paramètre "Invert" pour inverser la logique.
/// </summary>
public class StringNotEmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The parameter match ignores case, so "invert" and "INVERT" behave the same. Any other
        // parameter is ignored.
        bool invert  = string.Equals(parameter as string, "Invert", StringComparison.OrdinalIgnoreCase);
        // Zero and negative ints count as empty. Strings count as empty only when null or "". A
        // whitespace-only string is visible. Any other non-null object is visible.
        bool visible = value is string s ? !string.IsNullOrEmpty(s) : value is int i ? i > 0 : value is not null;

        return (invert ? !visible : visible)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
