/*
 * Chooses one of two data templates assigned on the converter from a bound value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalvoNo.Modules.CHIFA;

public class IsFactureSigneeValueConverter : IValueConverter
{
    public DataTemplate FactureSigneeDataTemplate { get; set; }

    public DataTemplate FactureChifaEnCoursDataTemplate { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed false yields the in-progress template; true, null or any non-bool value
        // yields the signed one.
        return ((value is bool) && ((bool)value) == false) ? FactureChifaEnCoursDataTemplate : FactureSigneeDataTemplate;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
