/*
 * Code-behind for a WPF user control that only loads the content defined in its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Clients.Fusion;

public partial class FusionnerClientsView : UserControl
{
    public FusionnerClientsView()
    {
        InitializeComponent();
    }
}
