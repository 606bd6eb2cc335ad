/*
 * Code-behind for the to-verify sales view; it only loads its XAML.
 */
namespace DalvoNo.Modules.Sorties.Ventes.VentesAVerifier;

public partial class VentesAVerifierView
{
    public VentesAVerifierView()
    {
        InitializeComponent();
    }
}
