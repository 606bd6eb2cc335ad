/*
 * Code-behind for the drawer-opening reason dialog; it only loads the XAML.
 */
namespace DalvoNo.Modules.Sorties.Ventes.VenteLibre;

public partial class MotifOuvertureTiroirDialogView : System.Windows.Controls.UserControl
{
    public MotifOuvertureTiroirDialogView()
    {
        InitializeComponent();
    }
}
