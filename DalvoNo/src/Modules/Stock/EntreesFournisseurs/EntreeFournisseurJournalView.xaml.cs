/*
 * Code-behind of the supplier-entry journal view; disposing the view also disposes its DataContext
 * when that object is IDisposable.
 */
using Prism.Services.Dialogs;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs;

/// <summary>
/// Interaction logic for EntreeFournisseurJournalView.xaml
/// </summary>
public partial class EntreeFournisseurJournalView : IDisposable
{
    public EntreeFournisseurJournalView()
    {
        InitializeComponent();
    }

    public void Dispose()
    {
        (DataContext as IDisposable)?.Dispose();
        GC.SuppressFinalize(this);
        _ = Task.Run(GC.Collect);
    }
}
