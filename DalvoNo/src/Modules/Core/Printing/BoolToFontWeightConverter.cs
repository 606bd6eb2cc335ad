/*
 * Turns a boolean into a font weight: only a boxed true gives Bold, while false, null or any other
 * value gives Normal, and converting back is unsupported.
 */
using System.Windows.Data;

namespace DalvoNo.Modules.Core.Printing;

public class BoolToFontWeightConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is bool b && b
            ? System.Windows.FontWeights.Bold
            : System.Windows.FontWeights.Normal;

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
