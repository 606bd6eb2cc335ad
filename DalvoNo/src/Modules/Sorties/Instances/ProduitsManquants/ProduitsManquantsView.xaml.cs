using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Instances.ProduitsManquants
{
    /// <summary>
    /// Bloc des produits manquants de l'onglet Instance.
    /// </summary>
    public partial class ProduitsManquantsView : UserControl
    {
        /// <summary>
        /// The DataContext is not set here; this view only loads its XAML.
        /// </summary>
        public ProduitsManquantsView()
        {
            InitializeComponent();
        }
    }
}
