/*
 * Code-behind for a WPF window: builds its XAML-defined content, then registers itself with
 * UiScale.
 */
using System.Windows;
namespace DalvoNo.Modules.CHIFA;

/// <summary>
/// Logique d'interaction pour ChifaListLotsView.xaml
/// </summary>
public partial class ChifaListLotsView : System.Windows.Window
{
    public ChifaListLotsView()
    {
        InitializeComponent();
        // Called after InitializeComponent, so the window's XAML content already exists when it
        // attaches.
        DalvoNo.Modules.Core.Behaviors.UiScale.AttachConsumer(this);

    }
}
