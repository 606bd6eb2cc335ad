/*
 * Code-behind for a tab page; the constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.StockFournisseur
{
    public partial class StockFournisseurView : TabItem
    {
        public StockFournisseurView()
        {
            InitializeComponent();
        }
    }
}
