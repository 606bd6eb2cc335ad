/*
 * Code-behind for the sales journal tab; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Ventes
{
    public partial class JournalVentesView : TabItem
    {
        public JournalVentesView()
        {
            InitializeComponent();
        }
    }
}
