/*
 * Code-behind for a WPF tab item whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Clients;

public partial class ClientsView : TabItem
{
    public ClientsView()
    {
        InitializeComponent();
    }
}
