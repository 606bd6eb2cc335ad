/*
 * Code-behind for the security report tab; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Configurations.Securite
{
    public partial class BilanSecuriteView : TabItem
    {
        public BilanSecuriteView()
        {
            InitializeComponent();
        }
    }
}
