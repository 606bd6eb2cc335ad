using System.Windows;

namespace DalvoNo.Core.UI.Grid;

/// <summary>Colonne de texte : la fonction de valeur donne tel quel ce qui s'affichera.</summary>
public class GridTextColumn : GridColumn;
