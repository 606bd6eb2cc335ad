/*
 * Code-behind for a tab item whose constructor loads its layout from XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.ProduitsCasses
{
    public partial class JournalProduitsAbimesView : TabItem
    {
        public JournalProduitsAbimesView()
        {
            InitializeComponent();
        }
    }
}
