using System.Globalization;
using DalvoNo.Core.UI.Dates;
using System.Windows;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Colonne de date : la valeur est écrite à partir de <see cref="Pattern"/>, modifiable au clavier
/// avec la même forme, et acceptée le cas échéant en variante plus libre.
/// </summary>
public class GridDateTimeColumn : GridColumn
{
    public GridDateTimeColumn()
    {
    }

    public string Pattern { get; set; } = "dd/MM/yyyy";

    public GridDateAffichage Affichage { get; set; }


    public override string GetDisplayText(object record, CultureInfo culture)
    {
        var value = GetCellValue(record);
        var date = EnDate(value);
        // Values that are not dates are shown as plain text, so a wrong mapping still displays
        // something.
        if (date == null)
        {
            return value?.ToString() ?? string.Empty;
        }

        // Unset dates, as judged by DatesLisibles.EstRenseignee, display as empty.
        if (!DatesLisibles.EstRenseignee(date))
        {
            return string.Empty;
        }

        return Affichage switch
        {
            GridDateAffichage.Exact => date.Value.ToString(Pattern, culture),
            GridDateAffichage.Echeance => DatesLisibles.Echeance(date, Pattern, culture),
            _ => DatesLisibles.Relative(date, Pattern, culture)
        };
    }

    internal override string GetFilterText(object record, CultureInfo culture)
    {
        var actif = GetDisplayText(record, culture);
        var exact = GetEditText(record, culture);
        // Search matches both the displayed text, which may be relative, and the exact date; the
        // exact form is appended only when it differs.
        return !string.IsNullOrEmpty(exact) && actif != exact ? actif + " " + exact : actif;
    }

    internal override string GetEditText(object record, CultureInfo culture)
    {
        var value = GetCellValue(record);
        // A DateTimeOffset is formatted with its own offset, while EstRenseignee is checked on the
        // local time.
        if (value is DateTimeOffset offset)
        {
            return !DatesLisibles.EstRenseignee(offset.LocalDateTime) ? string.Empty : offset.ToString(Pattern, culture);
        }
        var date = EnDate(value);
        return !DatesLisibles.EstRenseignee(date) ? string.Empty : date.Value.ToString(Pattern, culture);
    }

    private static DateTime? EnDate(object value) =>
        value switch
        {
            DateTime d => d,
            DateTimeOffset o => o.LocalDateTime,
            DateOnly o => o.ToDateTime(TimeOnly.MinValue),
            _ => null
        };

    protected override object ConvertText(string text, Type targetType, CultureInfo culture)
    {
        var nullable = targetType == null || !targetType.IsValueType || Nullable.GetUnderlyingType(targetType) != null;
        // A DateOnly property is detected so the parsed value is converted to DateOnly before
        // assignment.
        var jourSeul = (Nullable.GetUnderlyingType(targetType ?? typeof(object)) ?? targetType) == typeof(DateOnly);
        var avecDecalage = (Nullable.GetUnderlyingType(targetType ?? typeof(object)) ?? targetType) == typeof(DateTimeOffset);

        object Vide() => nullable ? null : jourSeul ? default(DateOnly) : avecDecalage ? (object)default(DateTimeOffset) : default(DateTime);
        object Valeur(DateTime d) => jourSeul ? DateOnly.FromDateTime(d) : avecDecalage ? (object)new DateTimeOffset(d) : d;

        if (string.IsNullOrWhiteSpace(text))
        {
            return Vide();
        }

        // The exact pattern is tried first, then a free parse in the same culture; if both fail
        // the value is cleared to null, or the edit is refused when the property takes no null.
        if (DateTime.TryParseExact(text, Pattern, culture, DateTimeStyles.None, out var exact))
        {
            return Valeur(exact);
        }

        return DateTime.TryParse(text, culture, DateTimeStyles.None, out var libre) ? Valeur(libre) : nullable ? null : throw new FormatException(text);
    }
}
