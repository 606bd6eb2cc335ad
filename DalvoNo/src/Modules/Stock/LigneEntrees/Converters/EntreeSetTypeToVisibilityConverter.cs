/*
 * One-way WPF converter that makes an element visible only when the bound value is an
 * EntreeFournisseurSet.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.LigneEntrees.Converters;

public class EntreeSetTypeToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Any other type, or null, yields Collapsed, so the element also gives up its layout space.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is EntreeFournisseurSet) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
