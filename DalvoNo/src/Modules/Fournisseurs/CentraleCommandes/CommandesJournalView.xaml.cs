/*
 * Code-behind for the orders journal tab, a WPF TabItem whose constructor only loads its XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    /// <summary>
    /// Logique d'interaction pour CommandesJournalView.xaml
    /// </summary>
    public partial class CommandesJournalView : System.Windows.Controls.TabItem
    {
        public CommandesJournalView()
        {
            InitializeComponent();
        }
    }
}
