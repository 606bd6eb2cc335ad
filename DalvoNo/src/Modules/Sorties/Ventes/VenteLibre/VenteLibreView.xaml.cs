/*
 * Keeps keyboard focus on the search box inside LigneSortieViewControl. On load it finds the box
 * by name and subscribes to input requests from both view models and to the control's visibility
 * changes. Each of these triggers queues a deferred focus.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalvoNo.Modules.Sorties.LignesSorties;

namespace DalvoNo.Modules.Sorties.Ventes.VenteLibre;

public partial class VenteLibreView : TabItem
{
    TextBox textBox;

    public VenteLibreView()
    {
        InitializeComponent();
        Loaded += AfterLoadedHandler;
    }

    private void InputRequestedHandler(object sender, EventArgs e)
    {
        FocusSearchBox();
    }

    private void AfterLoadedHandler(object sender, RoutedEventArgs e)
    {
        if (DataContext is VenteLibreViewModel vm)
        {
            // Removing before adding keeps a single subscription when Loaded fires again, as it
            // can when the tab re-enters the visual tree.
            vm.LigneSortieViewModel.InputRequested -= InputRequestedHandler;
            vm.LigneSortieViewModel.InputRequested += InputRequestedHandler;

            vm.InputRequested -= InputRequestedHandler;
            vm.InputRequested += InputRequestedHandler;
        }

        // The box may not be realized yet, so this can be null; FocusSearchBox repeats the lookup.
        textBox = VisualTreeHelpers.FindVisualChildByName<TextBox>(LigneSortieViewControl, "SearchTextBox");

        LigneSortieViewControl.IsVisibleChanged -= OnSearchHostVisibleChanged;
        LigneSortieViewControl.IsVisibleChanged += OnSearchHostVisibleChanged;

        FocusSearchBox();
    }

    private void OnSearchHostVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
            FocusSearchBox();
    }

    private void FocusSearchBox()
    {
        // ContextIdle defers focusing until pending layout and rendering are done, so a box that
        // was just shown can take focus; a hidden box is skipped.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (textBox is null)
                textBox = VisualTreeHelpers.FindVisualChildByName<TextBox>(LigneSortieViewControl, "SearchTextBox");
            if (textBox is not null && textBox.IsVisible)
            {
                textBox.Focus();
                Keyboard.Focus(textBox);
            }
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
