/*
 * Code-behind whose constructor just builds the view's controls from its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Fusion;

public partial class FusionnerProduitsView : UserControl
{
    public FusionnerProduitsView()
    {
        InitializeComponent();
    }
}
