/*
 * Code-behind for the session journal view, which is itself a TabItem.
 */
using System.Windows.Controls;
using Prism.Mvvm;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

public partial class SessionJournalView : TabItem
{
    public SessionJournalView()
    {
        InitializeComponent();
    }
}
