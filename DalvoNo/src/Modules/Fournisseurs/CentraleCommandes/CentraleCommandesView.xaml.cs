/*
 * Code-behind for a tab page; its constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes;

public partial class CentraleCommandesView : TabItem
{
    public CentraleCommandesView()
    {
        InitializeComponent();
    }
}
