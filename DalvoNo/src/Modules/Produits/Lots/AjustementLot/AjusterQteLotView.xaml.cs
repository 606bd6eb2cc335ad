/*
 * Code-behind for the lot quantity adjustment view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Lots.AjustementLot;

public partial class AjusterQteLotView : UserControl
{
    public AjusterQteLotView()
    {
        InitializeComponent();
    }
}
