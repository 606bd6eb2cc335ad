/*
 * Code-behind for the financial discount entry tab; it only loads its XAML.
 */
using DalvoNo.Modules.Stock.Fiche;

namespace DalvoNo.Modules.Stock.RemisesFinancieres;

public partial class RemiseFinanciereView : System.Windows.Controls.TabItem
{
    public RemiseFinanciereView() => InitializeComponent();
}
