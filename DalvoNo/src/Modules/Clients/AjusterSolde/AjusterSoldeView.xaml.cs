/*
 * Code-behind for the balance-adjustment user control; its constructor only loads the XAML-defined
 * layout through InitializeComponent.
 */
using System.Windows.Controls;
using DalvoNo.Infrastructure;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Principal;


namespace DalvoNo.Modules.Clients.AjusterSolde;

/// <summary>
/// Logique d'interaction pour AjusterSoldeView.xaml
/// </summary>
public partial class AjusterSoldeView : UserControl
{
    public AjusterSoldeView()
    {
        InitializeComponent();
    }
}
