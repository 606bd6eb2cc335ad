/*
 * One-way converter that returns Visible only when the user holds Read on every resource named in
 * the semicolon-separated converter parameter. The bound value is ignored.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace DalvoNo.Modules.Employes.Roles
{
    /// <summary>Visible ssi toutes les ressources du paramètre (« A;B ») sont visibles.</summary>
    public sealed class ToutesPermissionsVisibilityConverter : IValueConverter
    {
        public static readonly ToutesPermissionsVisibilityConverter Instance = new ToutesPermissionsVisibilityConverter();

        /// <summary>
        /// Empty entries are dropped, so "A;;B" checks only A and B. A parameter made only of
        /// separators checks nothing and shows the element. A missing or non-string parameter
        /// collapses it.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => parameter is string s && s.Split(';', StringSplitOptions.RemoveEmptyEntries).All(TotauxMasques.Visibles) ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
