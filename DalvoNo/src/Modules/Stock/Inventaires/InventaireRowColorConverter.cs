/*
 * Turns a stock row into the brush used to tint its grid row: rows flagged as inventoried get the
 * theme's "Info.Bg" brush, and any other value gets null, so no tint is applied.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DalvoNo.Modules.Core.Behaviors;
using DalvoNo.Modules.Stock.LigneEntrees;

namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>
/// Tints the stock rows that are already inventoried.
/// </summary>
public sealed class InventaireRowColorConverter : IValueConverter
{
    /// <summary>Brush of the inventoried rows.</summary>
    private static Brush Inventoried => ThemeManager.Brush("Info.Bg", null);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that is not a LigneStockDto, including null, yields null; the brush is read
        // from the theme on every call, not cached.
        return value is not LigneStockDto { IsInventoried: true } ? null : Inventoried;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
