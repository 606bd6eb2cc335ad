using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Grid;

namespace DalvoNo.Modules.Stock.Echanges.Envoyes;

/// <summary>
/// Interaction logic for EchangesEnvoyesJournalView.xaml
/// </summary>
public partial class EchangesEnvoyesJournalView : UserControl
{
    public EchangesEnvoyesJournalView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Les colonnes de détail financier sont retirées de la grille si l'utilisateur actif
    /// n'a pas la permission de les lire.
    /// </summary>
    private void EchangesGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // Only a SpDataGrid carries columns to prune; any other sender leaves the view untouched.
        if (sender is not SpDataGrid grid) return;

        ISecurityService security = ContainerLocator.Container.Resolve<ISecurityService>();
        // Each permission is checked on its own, so a user may lose the margin column, the
        // discount column, both or neither.
        if (!security.CanExecute("Marges", "Read"))
        {
            // Columns are found by mapping name; if the grid has no column with that name, nothing
            // is removed.
            GridColumn? col = grid.Columns.FirstOrDefault(c => c.MappingName == "TotalMarge");
            if (col != null) grid.Columns.Remove(col);
        }
        if (!security.CanExecute("RemiseFournisseur", "Read"))
        {
            GridColumn? col = grid.Columns.FirstOrDefault(c => c.MappingName == "TotalRemise");
            if (col != null) grid.Columns.Remove(col);
        }
    }
}
