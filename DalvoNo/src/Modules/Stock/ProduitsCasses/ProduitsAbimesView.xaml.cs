/*
 * Code-behind that keeps keyboard focus in the search box of the embedded exit-line control. It
 * sets focus on load, whenever the control becomes visible, and when the line view model raises
 * InputRequested.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DalvoNo.Modules.Stock.ProduitsCasses
{
    public partial class ProduitsAbimesView : TabItem
    {
        private TextBox _searchTextBox;

        public ProduitsAbimesView()
        {
            InitializeComponent();
            Loaded += AfterLoadedHandler;
        }

        private void InputRequestedHandler(object sender, System.EventArgs e)
        {
            FocusSearchBox();
        }

        private void AfterLoadedHandler(object sender, RoutedEventArgs e)
        {
            if (DataContext is ProduitsAbimesViewModel vm)
            {
                // Loaded can fire again, for example when the tab is selected again, so handlers
                // are removed before being added to avoid duplicates.
                vm.LigneSortieViewModel.InputRequested -= InputRequestedHandler;
                vm.LigneSortieViewModel.InputRequested += InputRequestedHandler;
            }

            _searchTextBox = VisualTreeHelpers.FindVisualChildByName<TextBox>(LigneSortieViewControl, "SearchTextBox");

            LigneSortieViewControl.IsVisibleChanged -= OnSearchHostVisibleChanged;
            LigneSortieViewControl.IsVisibleChanged += OnSearchHostVisibleChanged;

            FocusSearchBox();
        }

        private void OnSearchHostVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool visible && visible)
            {
                FocusSearchBox();
            }
        }

        private void FocusSearchBox()
        {
            // Deferred to ContextIdle so layout has run and the box can be visible; the box is
            // searched again if it was not found at load.
            Dispatcher.BeginInvoke(() =>
            {
                if (_searchTextBox is null)
                {
                    _searchTextBox = VisualTreeHelpers.FindVisualChildByName<TextBox>(LigneSortieViewControl, "SearchTextBox");
                }

                // The call is skipped while the box is hidden; the host's visibility handler tries
                // again once it is shown.
                if (_searchTextBox is not null && _searchTextBox.IsVisible)
                {
                    _searchTextBox.Focus();
                    Keyboard.Focus(_searchTextBox);
                }
            }, DispatcherPriority.ContextIdle);
        }
    }
}
