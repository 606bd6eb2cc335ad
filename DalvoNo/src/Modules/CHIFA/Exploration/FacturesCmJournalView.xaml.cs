using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>
/// Onglet en lecture seule : factures de contrôle médical et lignes de décision
/// (accord/rejet), via le dépliage de l'entête lié.
/// </summary>
public partial class FacturesCmJournalView : TabItem
{
    /// <summary>
    /// The tab is reached by navigating to this class name, so the name acts as the navigation key.
    /// </summary>
    public FacturesCmJournalView()
    {
        InitializeComponent();
    }
}
