/*
 * Code-behind for the supplier merge view; it only builds the XAML-defined component tree.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Fusion
{
    public partial class FusionnerFournisseursView : UserControl
    {
        public FusionnerFournisseursView()
        {
            InitializeComponent();
        }
    }
}
