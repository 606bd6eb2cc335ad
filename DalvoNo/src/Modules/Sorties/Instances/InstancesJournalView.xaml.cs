/*
 * Code-behind for a tab: a trace event raised by an element bound to a LigneSortieSet opens that
 * line's trace, while any other sender or data context is ignored.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Instances;

public partial class InstancesJournalView : TabItem
{
    public InstancesJournalView()
    {
        InitializeComponent();
    }
    private void OuvrirTrace(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DalvoNo.Models.LigneSortieSet ligne)
            DalvoNo.Modules.Produits.Trace.TraceService.OuvrirPour(ligne);
    }
}
