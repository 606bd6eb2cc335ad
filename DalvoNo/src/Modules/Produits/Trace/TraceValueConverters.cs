using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalvoNo.Modules.Produits.Trace;
/// <summary>
/// Montre un élément seulement quand l'index courant (un entier) est égal à l'index donné en paramètre.
/// </summary>
public sealed class IndexVisibiliteConverter : IValueConverter
{
    /// <summary>Instance partagée, utilisable directement depuis le XAML.</summary>
    public static readonly IndexVisibiliteConverter Instance = new();

    /// <summary>
    /// The parameter is parsed from its text, so XAML strings such as "2" and boxed ints both work;
    /// a non-int value is always hidden.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int i && int.TryParse(parameter?.ToString(), out var attendu) && i == attendu
            ? Visibility.Visible
            : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Pendant de coche d'<see cref="IndexVisibiliteConverter"/> : l'index courant montré comme la case
/// cochée d'un <c>RadioButton</c> ; cocher la case renvoie l'index donné en paramètre.
/// </summary>
public sealed class IndexCocheConverter : IValueConverter
{
    public static readonly IndexCocheConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int i && int.TryParse(parameter?.ToString(), out var attendu) && i == attendu;

    /// <summary>
    /// Unchecking returns DoNothing, so only the checked radio button writes its index back to the
    /// source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true && int.TryParse(parameter?.ToString(), out var attendu) ? attendu : Binding.DoNothing;
}

/// <summary>
/// Montre un élément quand la valeur est « présente » : texte non vide, booléen vrai, nombre non nul,
/// collection non vide ou tout autre objet non nul. Le paramètre « inverse » renverse le résultat.
/// </summary>
public sealed class PresenceVisibiliteConverter : IValueConverter
{
    public static readonly PresenceVisibiliteConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only int, decimal and double are tested against zero; other numeric types such as long
        // or float fall to the default and count as present even when zero.
        var present = value switch
        {
            null => false,
            string s => !string.IsNullOrWhiteSpace(s),
            bool b => b,
            int i => i != 0,
            decimal dec => dec != 0m,
            double d => d != 0d,
            ICollection c => c.Count > 0,
            _ => true
        };
        // Inversion applies after the check, so null with "inverse" is shown.
        if (string.Equals(parameter as string, "inverse", StringComparison.OrdinalIgnoreCase)) present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// Ramène un ratio (0…1) à une longueur d'affichage en pixels. Le ratio est plafonné à 1 ; une valeur
/// invalide, nulle ou négative donne 0 ; sinon la longueur ne descend pas sous 2 pixels.
/// Le paramètre est la longueur d'une barre pleine ; une valeur absente ou illisible retombe sur 100.
/// </summary>
public sealed class RatioLongueurConverter : IValueConverter
{
    /// <summary>Instance partagée, utilisable directement depuis le XAML.</summary>
    public static readonly RatioLongueurConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Values that are not double, decimal or float become 0, so they draw no bar.
        var s = value is double d ? d : value is decimal dec ? (double)dec : value is float f ? f : 0d;
        var valeur = s;
        var borne = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) ? w : 100d;
        // The NaN check is needed because NaN fails the <= 0 comparison and would otherwise reach
        // Math.Max.
        if (double.IsNaN(valeur) || valeur <= 0) return 0d;  // sans objet (valeur invalide ou absente) → pas de barre
        // Ratios above 1 are capped, so 0.3 with a width of 200 gives 60, 5 gives 200, and 0.001
        // gives 2. Infinity is capped the same way.
        return Math.Max(2d, Math.Min(1d, valeur) * borne);  // ratio → longueur à l'affichage (2 px au plancher pour que la barre reste visible)
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
