/*
 * Code-behind of the transfer dialog view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.EntreesFournisseurs.Transfert
{
    public partial class TransfertLigneEntreeDialogView : UserControl
    {
        public TransfertLigneEntreeDialogView()
        {
            InitializeComponent();
        }
    }
}
