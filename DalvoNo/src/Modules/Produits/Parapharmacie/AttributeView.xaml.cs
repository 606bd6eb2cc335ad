/*
 * Code-behind for a WPF user control that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Parapharmacie;

public partial class AttributeView : UserControl
{
    public AttributeView()
    {
        InitializeComponent();
    }
}
