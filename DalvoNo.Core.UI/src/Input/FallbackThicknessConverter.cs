using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalvoNo.Core.UI.Input
{
    /// <summary>
    /// Resolves a padding/margin from the first of two bound sources that holds
    /// a <see cref="Thickness"/>: values[0] (override) wins, then values[1].
    /// An un-set source is not a <see cref="Thickness"/>, so it is skipped.
    /// </summary>
    public sealed class FallbackThicknessConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter,
                              CultureInfo culture)
        {
            // Checked in order, so a set override always wins even when it is a zero thickness.
            if (values != null && values.Length > 0 && values[0] is Thickness first) return first;
            if (values != null && values.Length > 1 && values[1] is Thickness second) return second;
            // Neither source held a Thickness, so no padding is applied rather than returning an
            // unset value.
            return new Thickness(0);
        }

        /// <summary>
        /// One-way only; binding this converter TwoWay throws on write-back.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
                                    CultureInfo culture)
            => throw new NotSupportedException();
    }
}
