/*
 * Supplier-entry tab page. Disposing it disposes its view model when that is disposable, then
 * points DataContext at WPF's disconnected source so the tab no longer references it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs
{
    public partial class EntreeFournisseurView : TabItem, IDisposable
    {
        public EntreeFournisseurView()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            (DataContext as IDisposable)?.Dispose();
            DataContext = BindingOperations.DisconnectedSource;
            GC.SuppressFinalize(this);
        }
    }
}
