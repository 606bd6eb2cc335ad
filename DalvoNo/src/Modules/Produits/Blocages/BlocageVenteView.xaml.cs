using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Blocages
{
    /// <summary>
    /// Boîte de dialogue de pose / levée d'un blocage de vente sur un lot ou sur un produit.
    ///
    /// Code-behind sans logique : toute la logique est dans <see cref="BlocageVenteViewModel"/>.
    /// </summary>
    public partial class BlocageVenteView : UserControl
    {
        /// <summary>
        /// Presumably shown through the Prism dialog service, which pairs it with
        /// BlocageVenteViewModel.
        /// </summary>
        public BlocageVenteView()
        {
            InitializeComponent();
        }
    }
}
