using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

/// <summary>
/// Retourne un <see cref="Brush"/> de fond pour la ligne du DataGrid de l'Ordonnancier.
/// Complet → vert ; incomplet (photo ordonnance OU CNI sont manquantes) → rouge.
/// </summary>
public sealed class OrdonnancierRowColorConverter : IValueConverter
{
    /// <summary>
    /// The brush is looked up from the theme on each access, so a theme change applies to rows
    /// converted afterwards.
    /// </summary>
    private static Brush Complete   => ThemeManager.Brush("Row.Success", null);
    private static Brush Incomplete => ThemeManager.Brush("Row.Danger",  null);

    /// <summary>
    /// Any value that is not a complete OrdonnancierVenteEntity, including null, gets the danger
    /// brush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is OrdonnancierVenteEntity { IsComplete: true } ? Complete : Incomplete;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
