/*
 * Sizes the view relative to its owner window once loaded, and hides the supplier-discount column
 * from the review grid for users without read permission on it.
 */
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Grid;
using Prism.Ioc;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Import;

public partial class EntreeFournisseurImportView : UserControl
{
    public EntreeFournisseurImportView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Falls back to the application main window when the hosting window has no owner; a zero
        // size means the owner has not been laid out yet, so the default size is kept.
        var owner = Window.GetWindow(this)?.Owner ?? Application.Current?.MainWindow;
        if (owner is null || owner.ActualWidth <= 0 || owner.ActualHeight <= 0)
            return;
        // For example, a 1000×800 owner gives an 820×688 view.
        Width  = owner.ActualWidth  * 0.82;
        Height = owner.ActualHeight * 0.86;
    }

    // When the active user can't read the supplier discount, the remise
    // column is removed from the review grid.
    private void ReviewGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not SpDataGrid grid)
            return;
        if (ContainerLocator.Container.Resolve<ISecurityService>()
                .CanExecute("RemiseFournisseur", "Read"))
            return;
        // The column is found by its mapping path, so changing that binding path would leave the
        // column visible.
        var remiseCol = grid.Columns.FirstOrDefault(c => c.MappingName == "Line.Remise");
        if (remiseCol is not null)
            grid.Columns.Remove(remiseCol);
    }
}
