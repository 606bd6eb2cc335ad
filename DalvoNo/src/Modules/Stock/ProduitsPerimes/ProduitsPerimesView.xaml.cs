/*
 * Code-behind for a tab item whose constructor loads its layout from XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.ProduitsPerimes
{
    public partial class ProduitsPerimesView : TabItem
    {
        public ProduitsPerimesView()
        {
            InitializeComponent();
        }
    }
}
