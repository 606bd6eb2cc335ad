/*
 * Code-behind for the inventory entry user control; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Inventaires.EntreesInventaire;

public partial class EntreeInventaireView : UserControl
{
    public EntreeInventaireView()
    {
        InitializeComponent();
    }
}
