/*
 * Code-behind for the session re-closing dialog view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public partial class RecloturerSessionView : UserControl
{
    public RecloturerSessionView()
    {
        InitializeComponent();
    }
}
