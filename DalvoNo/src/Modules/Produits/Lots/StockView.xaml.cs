/*
 * A stock tab whose lots grid drops the unit-margin column when the current user lacks read
 * permission on margins.
 */
using System.Windows;
using System.Windows.Controls;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Grid;
using Prism.Ioc;

namespace DalvoNo.Modules.Produits.Lots;

public partial class StockView : TabItem
{
    public StockView()
    {
        InitializeComponent();
    }

    private void LotsGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not SpDataGrid grid) return;

        var container = ContainerLocator.Container;
        var security = container.Resolve<ISecurityService>();

        // Users with that permission keep every column; for others, the MargeUnitaire column is
        // removed if it is present.
        if (security.CanExecute("Marges", "Read")) return;

        var col = grid.Columns.FirstOrDefault(c => c.MappingName == "MargeUnitaire");
        if (col != null)
            grid.Columns.Remove(col);
    }
}
