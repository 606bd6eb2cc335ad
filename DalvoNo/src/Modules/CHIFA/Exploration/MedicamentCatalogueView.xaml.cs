using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Exploration;

/// <summary>
/// Onglet en lecture seule : catalogue médicaments CHIFA, avec au clic l'historique
/// des tarifs en dépliant (sous-grille liée).
/// </summary>
public partial class MedicamentCatalogueView : TabItem
{
    /// <summary>
    /// The tab is reached by navigating to this class name, so the name acts as the navigation key.
    /// </summary>
    public MedicamentCatalogueView()
    {
        InitializeComponent();
    }
}
