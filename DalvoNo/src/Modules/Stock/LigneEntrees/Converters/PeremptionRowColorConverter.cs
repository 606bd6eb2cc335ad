/*
 * Picks a row brush from the theme according to an item's expiry state.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Behaviors;

namespace DalvoNo.Modules.Stock.LigneEntrees.Converters;

public sealed class PeremptionRowColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Expired is checked before near-expiry, so an item flagged both ways gets the expired
        // brush. Items that are neither, or that don't implement IPeremptionInfo, get null and no
        // theme brush.
        if (value is IPeremptionInfo p)
        {
            if (p.IsPerime) return ThemeManager.Brush("Row.Perime");
            if (p.IsProchePeremption) return ThemeManager.Brush("Row.ProchePeremption");
        }
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
