/*
 * Four WPF binding converters that share no state. One parses a fixed year-month-day text into a
 * DateTime and formats it back with the invariant culture. Two others turn text into a list of
 * strings and back, split by comma or by line break. The last tells whether a FluentValidation
 * result holds an error for the property named in the converter parameter.
 */
using FluentValidation.Results;
using System;
using System.Collections.Generic;
using System.Windows.Data;
using System.Globalization;
using System.Linq;

namespace DalvoNo.Modules.Core.Converters;
[ValueConversion(typeof(string), typeof(DateTime?))]
public class DateTimeStringConverter : IValueConverter
{
    private const string Format = "yyyy-MM-dd"; // format cible & source

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Parsing is exact with no styles allowed, so a value with a time part, single-digit month
        // or surrounding spaces fails and gives null.
        if (value is string s &&
            DateTime.TryParseExact(s, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            return d;                          // ViewModel → DateTime
        }
        return null;                          // chaîne vide ou invalide
    }

    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is DateTime dt) return dt.ToString(Format, CultureInfo.InvariantCulture);
        return string.Empty;                  // DateTime? == null
    }
}
[ValueConversion(typeof(string), typeof(IEnumerable<string>))]
public class CommaSplitConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter,
                        System.Globalization.CultureInfo culture)
    {
        if (value is string s && !string.IsNullOrWhiteSpace(s))
        {
            // Example: " a, ,b " splits into " a", " ", "b ", is trimmed to "a", "", "b", and the
            // empty piece is dropped, giving ["a","b"].
            return s.Split(',')
                    .Select(v => v.Trim())
                    .Where(v => v.Length > 0)
                    .ToList();
        }

        return Array.Empty<string>();          // par défaut
    }

    public object ConvertBack(object value, Type targetType, object parameter,
                            System.Globalization.CultureInfo culture)
    {
        if (value is not IEnumerable<string> list)
            return string.Empty;

        // Items are joined with no spaces, so ["a","b"] comes back as "a,b" whatever spacing the
        // source text had.
        return string.Join(",", list);
    }
}
[ValueConversion(typeof(IEnumerable<string>), typeof(string))]
public class StringListJoinConverter : IValueConverter
{
    // Source : IEnumerable<string> → TextBox : string
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is IEnumerable<string> list)
            return string.Join(Environment.NewLine, list);

        return string.Empty;
    }

    // TextBox : string → Source : IEnumerable<string> (utile pour Mode TwoWay)
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string s)
            return new List<string>();

        // Only the exact Environment.NewLine sequence splits, and blank lines are removed, so
        // converting back does not keep empty entries.
        return s.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();
    }
}

public class ValidationResultToErrorConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is ValidationResult validationResult &&
            parameter is string property)
        {
            // Names are compared with ==, so the match is exact and case-sensitive; without a
            // string parameter the result is false.
            return validationResult.Errors.Any(e => e.PropertyName == property);
        }

        return false;
    }

    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Conversion is one-way: ConvertBack always returns null.
        return null;
    }
}
