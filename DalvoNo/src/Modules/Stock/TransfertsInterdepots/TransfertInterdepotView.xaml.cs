/*
 * Code-behind for the transfer tab. When a lot is picked in the search list, it moves keyboard
 * focus to the quantity box and selects its text, so typing at once replaces the value the view
 * model has just set.
 */
using DalvoNo.Core.UI.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalvoNo.Modules.Stock.TransfertsInterdepots
{
    public partial class TransfertInterdepotView : TabItem
    {
        public TransfertInterdepotView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is not TransfertInterdepotViewModel vm) return;

            // Loaded can fire again each time the tab is shown. Removing the handler first keeps
            // it attached only once.
            vm.MultiLevelSearchViewModel.TL2SelectedItemEvent -= OnTL2SelectedItem;
            vm.MultiLevelSearchViewModel.TL2SelectedItemEvent += OnTL2SelectedItem;
        }

        private void OnTL2SelectedItem(object? sender, EventArgs args)
        {
            // The ?. operators skip focusing and selecting when no quantity box is found.
            var qteTextBox = VisualTreeHelpers.FindVisualChildByName<SpMaskedTextBox>(this, "qteTransfert");
            (qteTextBox as UIElement)?.Focus();
            qteTextBox?.SelectAll();
        }
    }
}
