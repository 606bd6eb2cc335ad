/*
 * Code-behind for the main view; it only loads the XAML markup.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Principal
{
    public partial class PrincipalView : UserControl
    {
        public PrincipalView()
        {
            InitializeComponent();
        }
    }
}
