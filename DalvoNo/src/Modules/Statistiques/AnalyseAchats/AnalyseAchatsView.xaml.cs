namespace DalvoNo.Modules.Statistiques.AnalyseAchats;

using System.Windows.Controls;

/// <summary>Vue de l'onglet « Analyse des achats ».</summary>
public partial class AnalyseAchatsView : TabItem
{
    /// <summary>
    /// The tab content is defined in the XAML; no logic runs here apart from initialising the
    /// components.
    /// </summary>
    public AnalyseAchatsView()
    {
        InitializeComponent();
    }
}
