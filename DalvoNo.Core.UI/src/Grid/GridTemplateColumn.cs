using System.Windows;

namespace DalvoNo.Core.UI.Grid;

/// <summary>
/// Colonne dont la cellule est un modèle d'affichage fourni par la vue ; elle n'entre pas dans la recherche.
/// </summary>
public class GridTemplateColumn : GridColumn
{
    public GridTemplateColumn()
    {
        // The template draws the cell and the column supplies no meaningful text, so it is kept
        // out of search.
        AllowFiltering = false;
    }

    public DataTemplate CellTemplate { get; set; }
}
