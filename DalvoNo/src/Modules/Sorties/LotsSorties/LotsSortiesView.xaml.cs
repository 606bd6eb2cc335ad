/*
 * Tab code-behind that, when its grid loads, removes the Marge and PrixAchat columns unless the
 * security service grants Read on Marges.
 */
namespace DalvoNo.Modules.Sorties.LotsSorties;

using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Grid;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;

public partial class LotsSortiesView : TabItem
{
    public LotsSortiesView() => InitializeComponent();

    // == Événements XAML ==

    private void LotsSortiesGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not SpDataGrid grid)
            return;

        // Users holding this right keep every column; the removal below runs only without it.
        if (ContainerLocator.Container.Resolve<ISecurityService>().CanExecute("Marges", "Read"))
            return;

        string[] colonnes = ["Marge", "PrixAchat"];
        foreach (string nom in colonnes)
        {
            GridColumn col = grid.Columns.FirstOrDefault(c => c.MappingName == nom);
            // A column that is not found is skipped without error.
            if (col != null)
                grid.Columns.Remove(col);
        }
    }
}
