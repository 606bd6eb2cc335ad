/*
 * One-way WPF binding converter that displays an int as its absolute value.
 */
using System.Globalization;
using System.Windows.Data;

namespace DalvoNo.Modules.Stock.LigneEntrees.Converters;

public sealed class AbsoluteIntConverter : IValueConverter
{
    /// <summary>
    /// Example: -3 becomes 3. Any non-int value, including null, passes through untouched.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is int i ? Math.Abs(i) : value;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
