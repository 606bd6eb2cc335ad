using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DalvoNo.Core.UI.Input
{
    /// <summary>
    /// Converts a bound <see cref="DateTime"/> to the fixed-pattern text the
    /// masked date entry free-types, and back.
    /// </summary>
    public sealed class MaskedDateConverter : IValueConverter
    {
        /// <summary>The .NET date pattern driving the display text.</summary>
        public string Pattern { get; set; } = "dd/MM/yyyy";

        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            // Non-date values, including null, show as empty text so the field starts blank.
            return value is DateTime dt
                ? dt.ToString(Pattern, CultureInfo.CurrentCulture)
                : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  CultureInfo culture)
        {
            // Parsing uses the same Pattern and culture as Convert, so text produced there always
            // round-trips.
            string text = value as string;
            if (!string.IsNullOrEmpty(text) &&
                DateTime.TryParseExact(text, Pattern, CultureInfo.CurrentCulture,
                                       DateTimeStyles.None, out DateTime dt))
                return dt;

            // Cleared text becomes null only when the target can hold null; a plain DateTime keeps
            // its value.
            if (string.IsNullOrEmpty(text) && IsNullable(targetType))
                return null;

            // Incomplete / unparseable — keep the current bound value.
            return Binding.DoNothing;
        }

        /// <summary>
        /// Reference types and Nullable&lt;T&gt; count as nullable; a null type counts as not
        /// nullable.
        /// </summary>
        private static bool IsNullable(Type t)
            => t != null && (!t.IsValueType || Nullable.GetUnderlyingType(t) != null);
    }
}
