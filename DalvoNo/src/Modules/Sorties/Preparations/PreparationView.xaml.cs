/*
 * Keeps keyboard focus on the SearchTextBox inside LigneSortieViewControl of the preparation
 * screen. After load, it listens to InputRequested on the view model and on its line view model,
 * and to visibility changes of the host control. Each of these events, and the load itself,
 * requests focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalvoNo.Modules.Sorties.Preparations;

public partial class PreparationView : TabItem
{
    private TextBox? textBox;

    public PreparationView()
    {
        this.InitializeComponent();
        Loaded += AfterLoadedHandler;
    }

    private void InputRequestedHandler(object? sender, EventArgs e)
    {
        FocusSearchBox();
    }

    private void AfterLoadedHandler(object sender, RoutedEventArgs e)
    {
        if (DataContext is PreparationViewModel vm)
        {
            // Removing before adding keeps a single subscription per handler when Loaded fires
            // more than once.
            vm.LigneSortieViewModel.InputRequested -= InputRequestedHandler;
            vm.LigneSortieViewModel.InputRequested += InputRequestedHandler;

            vm.InputRequested -= InputRequestedHandler;
            vm.InputRequested += InputRequestedHandler;
        }

        textBox = VisualTreeHelpers.FindVisualChildByName<TextBox>(LigneSortieViewControl, "SearchTextBox");

        LigneSortieViewControl.IsVisibleChanged -= OnSearchHostVisibleChanged;
        LigneSortieViewControl.IsVisibleChanged += OnSearchHostVisibleChanged;

        FocusSearchBox();
    }

    private void OnSearchHostVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only becoming visible requests focus; hiding does nothing.
        if (e.NewValue is bool b && b)
            FocusSearchBox();
    }

    private void FocusSearchBox()
    {
        // On planifie après le layout : évite l’échec si le container est encore Hidden ou non peint.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The box is searched again if it was not found at load. Focus is skipped while the
            // box is not visible.
            textBox ??= VisualTreeHelpers.FindVisualChildByName<TextBox>(LigneSortieViewControl, "SearchTextBox");
            if (textBox is not null && textBox.IsVisible)
            {
                textBox.Focus();
                Keyboard.Focus(textBox);
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
