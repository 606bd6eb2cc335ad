using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Ventes.CommandesEnLigne;

/// <summary>Onglet des demandes de réservation de la boutique en ligne (<see cref="CommandesEnLigneViewModel"/>).</summary>
public partial class CommandesEnLigneView : TabItem
{
    public CommandesEnLigneView()
    {
        InitializeComponent();
    }
}
