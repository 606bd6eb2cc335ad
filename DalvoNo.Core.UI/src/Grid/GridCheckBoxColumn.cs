using System.Globalization;
using System.Windows;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Colonne booléenne affichée sous forme de coche, centrée, sans texte ni recherche ; la bascule
/// inverse la valeur (une valeur absente compte comme décochée).
/// </summary>
public class GridCheckBoxColumn : GridColumn
{
    public GridCheckBoxColumn()
    {
        TextAlignment = TextAlignment.Center;
        AllowFiltering = false;
    }

    public bool? GetChecked(object record) => GetCellValue(record) as bool?;

    /// <summary>
    /// A null or non-boolean value counts as unchecked, so the first toggle sets it to true.
    /// </summary>
    internal void Toggle(object record) => SetRawValue(record, !(GetChecked(record) ?? false));

    /// <summary>
    /// The cell shows only the check mark, so the display text is always empty.
    /// </summary>
    public override string GetDisplayText(object record, CultureInfo culture) => string.Empty;
}
