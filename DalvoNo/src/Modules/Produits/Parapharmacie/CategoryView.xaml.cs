/*
 * Code-behind for a user control whose constructor only builds its XAML content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Parapharmacie;

public partial class CategoryView : UserControl
{
    public CategoryView()
    {
        InitializeComponent();
    }
}
