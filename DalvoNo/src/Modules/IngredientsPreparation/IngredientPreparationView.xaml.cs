/*
 * Tab item whose constructor only loads its markup-defined layout through InitializeComponent,
 * with no extra logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.IngredientsPreparation;

public partial class IngredientPreparationView : TabItem
{
    public IngredientPreparationView
    (
    )
    {
        InitializeComponent();
    }

}
