/*
 * WPF code-behind for a user control: the constructor loads and connects the control's
 * XAML-defined elements through InitializeComponent.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Clients.CniScan
{
    public partial class CniScanDialogView : UserControl
    {
        public CniScanDialogView()
        {
            InitializeComponent();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
