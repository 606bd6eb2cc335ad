/*
 * Removes the TotalMarge column from the preparations grid once it has loaded, unless the security
 * service grants Read on Marges to the current user.
 */
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.UI.Grid;

namespace DalvoNo.Modules.Sorties.Preparations;

public partial class JournalPreparationView : TabItem
{
    public JournalPreparationView()
    {
        InitializeComponent();
    }

    private void PreparationsGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not SpDataGrid grid)
            return;

        var securityService = Prism.Ioc.ContainerLocator.Container.Resolve<ISecurityService>();
        // Users allowed to read Marges keep the grid exactly as declared in the view.
        if (securityService.CanExecute("Marges", "Read"))
            return;

        var totalMargeColumn = grid.Columns.FirstOrDefault(c => c.MappingName == "TotalMarge");
        if (totalMargeColumn is not null)
            grid.Columns.Remove(totalMargeColumn);
    }
}
