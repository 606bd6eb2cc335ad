using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.BoitesVendues;

/// <summary>Analyse des boîtes vendues. Code-behind volontairement vide.</summary>
public partial class BoitesVenduesView : TabItem
{
    public BoitesVenduesView()
    {
        // Loads the XAML-defined tab; all logic lives outside this class.
        InitializeComponent();
    }
}
