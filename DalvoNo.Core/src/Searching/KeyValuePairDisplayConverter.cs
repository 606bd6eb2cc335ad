/*
 * Gives WPF multi-bindings display text from the first bound value: the Value of a
 * KeyValuePair<object, string>, otherwise that value's ToString, or an empty string when nothing
 * is bound.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace DalvoNo.Core.Searching
{
    /// <summary>
    /// Converts a KeyValuePair to its Value string. When not a KeyValuePair, just returns ToString() equivalent...
    /// </summary>
    public class KeyValuePairDisplayConverter : IMultiValueConverter
    {
        /// <summary>
        /// One shared instance, which suits a stateless converter.
        /// </summary>
        public static KeyValuePairDisplayConverter Instance { get; } = new KeyValuePairDisplayConverter();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0 || values[0] == null)
            {
                return string.Empty;
            }

            var kvp = values[0];
            // Only the exact KeyValuePair<object, string> type matches. A KeyValuePair<int,
            // string> falls through and displays as "[key, value]".
            if (kvp is KeyValuePair<object, string> valuePair)
            {
                return valuePair.Value;
            }

            return kvp.ToString();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Bindings using this converter can only display values.
            throw new NotSupportedException();
        }
    }
}
