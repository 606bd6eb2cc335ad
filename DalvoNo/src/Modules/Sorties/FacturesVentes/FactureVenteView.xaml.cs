/*
 * Shows a sales-invoice tab whose bindings resolve against the injected view model.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.FacturesVentes
{
    public partial class FactureVenteView : TabItem
    {
        public FactureVenteView(FactureVenteViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
