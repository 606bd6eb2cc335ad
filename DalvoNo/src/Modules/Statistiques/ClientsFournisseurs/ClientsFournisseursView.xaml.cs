/*
 * Tab page code-behind that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.ClientsFournisseurs;

public partial class ClientsFournisseursView : TabItem
{
    public ClientsFournisseursView()
    {
        InitializeComponent();
    }
}
