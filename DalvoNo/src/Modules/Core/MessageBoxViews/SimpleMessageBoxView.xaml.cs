/*
 * Message box content view; its code-behind only loads the XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Core.MessageBoxViews;

public partial class SimpleMessageBoxView : UserControl
{
    public SimpleMessageBoxView()
    {
        InitializeComponent();
    }
}
