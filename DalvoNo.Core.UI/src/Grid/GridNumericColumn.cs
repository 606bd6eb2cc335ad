using System.Globalization;
using System.Windows;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Colonne de montants, alignée à droite avec un format .NET. Le format s'applique à la valeur telle
/// que le type de la propriété la donne.
/// </summary>
public class GridNumericColumn : GridColumn
{
    public GridNumericColumn()
    {
        TextAlignment = TextAlignment.Right;
    }

    public string Format { get; set; } = "N2";

    public override string GetDisplayText(object record, CultureInfo culture)
    {
        var value = GetCellValue(record);
        if (value == null)
        {
            return string.Empty;
        }

        // The format applies only to IFormattable values; with N2 under fr-FR, 1234.5 displays as
        // "1 234,50".
        return value is IFormattable formattable
            ? formattable.ToString(Format, culture)
            : value.ToString();
    }
}
