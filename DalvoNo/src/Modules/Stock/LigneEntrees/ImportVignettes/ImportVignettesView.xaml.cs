/*
 * Code-behind that sizes the view from its owner window when it loads, and removes the Line.Remise
 * column from the review grid unless the user has RemiseFournisseur Read permission.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Grid;

namespace DalvoNo.Modules.Stock.LigneEntrees.ImportVignettes;

public partial class ImportVignettesView : UserControl
{
    public ImportVignettesView()
    {
        InitializeComponent();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Falls back to the main window when the hosting window has no owner; an unmeasured owner
        // (zero size) leaves the view's size unchanged.
        Window? owner = Window.GetWindow(this)?.Owner ?? Application.Current?.MainWindow;
        if (owner is null || owner.ActualWidth <= 0 || owner.ActualHeight <= 0)
            return;

        // For example, a 1000×800 owner gives a 780×656 view.
        Width = owner.ActualWidth * 0.78;
        Height = owner.ActualHeight * 0.82;
    }

    private void ReviewGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not SpDataGrid grid)
            return;

        var security = ContainerLocator.Container.Resolve<ISecurityService>();
        // With permission granted, the column stays.
        if (security.CanExecute("RemiseFournisseur", "Read"))
            return;

        var remiseColumn = grid.Columns.FirstOrDefault(c => c.MappingName == "Line.Remise");
        if (remiseColumn is not null)
            grid.Columns.Remove(remiseColumn);
    }
}
