using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Statistiques;

/// <summary>
/// Onglet « CHIFA » des statistiques.
/// </summary>
public partial class ChifaStatistiquesView : TabItem
{
    /// <summary>
    /// The tab only hosts content; header and padding come from the XAML.
    /// </summary>
    public ChifaStatistiquesView() => InitializeComponent();
}
