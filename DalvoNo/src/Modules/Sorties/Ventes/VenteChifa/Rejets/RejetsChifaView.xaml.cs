using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Ventes.VenteChifa.Rejets;

/// <summary>
/// Interaction logic for RejetsChifaView.xaml
/// </summary>
public partial class RejetsChifaView : TabItem
{
    public RejetsChifaView()
    {
        // Loads the XAML content; any element access must come after this call.
        InitializeComponent();
    }
}
