/*
 * Code-behind for the session-closing dialog view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public partial class CloturerSessionView : UserControl
{
    public CloturerSessionView()
    {
        InitializeComponent();
    }
}
