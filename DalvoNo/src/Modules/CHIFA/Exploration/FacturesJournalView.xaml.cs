using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>
/// Onglet en lecture seule : journal des factures CHIFA envoyées à la CAM, avec au clic les
/// lignes de la facture en dépliant (détail de la facture envoyée, pas sa décision).
/// </summary>
public partial class FacturesJournalView : TabItem
{
    public FacturesJournalView()
    {
        // The tab is reached by navigating to this class name, so the name acts as the navigation
        // key.
        InitializeComponent();
    }
}
