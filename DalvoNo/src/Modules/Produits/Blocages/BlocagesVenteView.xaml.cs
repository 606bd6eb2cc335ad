using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Blocages
{
    /// <summary>
    /// Vue branchée : consultation / gestion des blocages de vente. L'administrateur peut lever un
    /// blocage depuis cet onglet ; il en pose un à la demande sur un lot via l'onglet Lots.
    /// </summary>
    public partial class BlocagesVenteView : TabItem
    {
        /// <summary>
        /// The tab is reached by navigating the "TabRegion" with this type's name, so renaming the
        /// class changes the navigation key.
        /// </summary>
        public BlocagesVenteView()
        {
            InitializeComponent();
        }
    }
}
