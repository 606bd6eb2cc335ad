/*
 * Code-behind for the customer order dialog view; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Ventes.CommandesClients {
    public partial class CommandeClientDialogView : UserControl {
        public CommandeClientDialogView() { InitializeComponent(); }
    }
}
