using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Pharmacies.Fusion
{
    /// <summary>
    /// Vue de fusion des pharmacies partenaires.
    /// </summary>
    public partial class FusionnerPharmaciesView : UserControl
    {
        public FusionnerPharmaciesView()
        {
            InitializeComponent();
        }
    }
}
