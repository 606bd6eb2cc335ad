/*
 * Code-behind that only loads the XAML layout of the family relations view.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Clients.Relations;

public partial class RelationsFamilialesView : UserControl
{
    public RelationsFamilialesView()
    {
        InitializeComponent();
    }
}
