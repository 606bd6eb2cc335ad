/*
 * Turns a bound value into a Visibility according to whether it is a SortieVenteChifaSet, with the
 * string parameter "Inverse" flipping which case is shown.
 */
using DalvoNo.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalvoNo.Modules.CHIFA;

public class InstanceEnCoursToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (parameter is string str && str == "Inverse")
        {
            return value is SortieVenteChifaSet ? Visibility.Visible : Visibility.Collapsed;
        }
        // Without "Inverse", any other value, null included, stays Visible.
        return value is SortieVenteChifaSet ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
