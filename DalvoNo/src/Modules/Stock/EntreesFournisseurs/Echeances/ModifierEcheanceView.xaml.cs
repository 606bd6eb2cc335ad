/*
 * Code-behind of the due-date change dialog; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Echeances;

public partial class ModifierEcheanceView : UserControl
{
    public ModifierEcheanceView()
    {
        InitializeComponent();
    }
}
