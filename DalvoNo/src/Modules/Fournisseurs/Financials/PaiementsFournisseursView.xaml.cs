/*
 * Code-behind for the supplier payments view; its constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Financials
{
    /// <summary>
    /// Logique d'interaction pour PaiementsFournisseursView.xaml
    /// </summary>
    public partial class PaiementsFournisseursView : UserControl
    {
        public PaiementsFournisseursView()
        {
            InitializeComponent();
        }
    }
}
