/*
 * Code-behind for the stock value tab; its constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.ValeurStock
{
    public partial class ValeurStockView : TabItem
    {
        public ValeurStockView()
        {
            InitializeComponent();
        }
    }
}
