/*
 * Code-behind for the session-opening dialog view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public partial class OuvrirSessionView : UserControl
{
    public OuvrirSessionView()
    {
        InitializeComponent();
    }
}
