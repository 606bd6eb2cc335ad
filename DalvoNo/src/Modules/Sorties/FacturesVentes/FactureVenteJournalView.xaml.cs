/*
 * Tab view for the sales invoice journal; the injected view model becomes its DataContext after
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.FacturesVentes
{
    public partial class FactureVenteJournalView : TabItem
    {
        public FactureVenteJournalView(FactureVenteJournalViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
