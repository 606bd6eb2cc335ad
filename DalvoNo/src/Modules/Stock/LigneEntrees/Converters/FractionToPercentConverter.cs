/*
 * Two-way WPF converter between a stored fraction and a displayed percentage.
 */
using System.Globalization;
using System.Windows.Data;

namespace DalvoNo.Modules.Stock.LigneEntrees.Converters;

[ValueConversion(typeof(decimal), typeof(decimal?))]
public class FractionToPercentConverter : IValueConverter
{
    /// <summary>
    /// 0.12346 shows as 12.35, using two-place rounding where ties go to even. A non-decimal value
    /// gives null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is decimal d ? Math.Round(d * 100m, 2) : (decimal?)null;

    /// <summary>
    /// Divides by 100 on the way back, and falls back to 0 when the edited value isn't a decimal.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is decimal d ? d / 100m : 0m;
}
