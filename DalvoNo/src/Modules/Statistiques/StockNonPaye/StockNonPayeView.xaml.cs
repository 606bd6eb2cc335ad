/*
 * Code-behind of the unpaid-stock tab; it only loads the XAML markup.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.StockNonPaye;

public partial class StockNonPayeView : TabItem
{
    public StockNonPayeView()
    {
        InitializeComponent();
    }
}
