using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.MargesEntrees.Details;

/// <summary>Détail des marges des lots d'une entrée (ou de la période).</summary>
public partial class DetailsMargesView : TabItem
{
    public DetailsMargesView()
    {
        InitializeComponent();
    }
}
