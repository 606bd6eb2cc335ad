/*
 * Code-behind for a tab item; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Avoirs
{
    public partial class AvoirJournalView : TabItem
    {
        public AvoirJournalView()
        {
            InitializeComponent();
        }
    }
}
