/*
 * Shows the pre-tax price field only when LigneEntreesViewModel.PrixHtSaisissableSur allows it for
 * the bound entry.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.LigneEntrees.Converters;

public class PrixHtVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => LigneEntreesViewModel.PrixHtSaisissableSur(value as EntreeSet) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
