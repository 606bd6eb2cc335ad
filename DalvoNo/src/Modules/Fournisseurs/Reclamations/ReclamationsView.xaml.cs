using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Reclamations
{
    /// <summary>
    /// Vue de l'espace Réclamations.
    /// </summary>
    public partial class ReclamationsView : TabItem
    {
        /// <summary>
        /// Initialise une nouvelle instance de la classe <see cref="ReclamationsView"/>.
        /// </summary>
        public ReclamationsView()
        {
            // Loads the TabItem defined in ReclamationsView.xaml, which declares no content of its
            // own.
            InitializeComponent();
        }
    }
}
