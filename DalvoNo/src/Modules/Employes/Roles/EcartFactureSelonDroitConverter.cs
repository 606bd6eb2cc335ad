/*
 * One-way WPF converter that masks the amount in an entry-slip gap label for users without Read on
 * the incoming-totals resource. It checks that permission again on every conversion.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DalvoNo.Modules.Employes.Roles
{
    public sealed class EcartFactureSelonDroitConverter : IValueConverter
    {
        public static readonly EcartFactureSelonDroitConverter Instance = new EcartFactureSelonDroitConverter();

        /// <summary>
        /// A non-string value becomes null and passes through unchanged. For such a user, "12,50"
        /// becomes "⚠ Écart", while "—" and labels starting with "✓" are kept.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => TotauxMasques.LibelleEcart(value as string, TotauxMasques.Visibles(TotauxMasques.Entrees));

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
