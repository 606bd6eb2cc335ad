/*
 * Code-behind for the TPE payment dialog; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Ventes.VenteLibre;

public partial class PaiementTpeDialogView : UserControl
{
    public PaiementTpeDialogView()
    {
        InitializeComponent();
    }
}
