/*
 * Code-behind for the partner pharmacies tab, a TabItem whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Pharmacies
{
    /// <summary>
    /// Interaction logic for PharmaciesPartenairesView.xaml
    /// </summary>
    public partial class PharmaciesPartenairesView : TabItem
    {
        public PharmaciesPartenairesView()
        {
            InitializeComponent();
        }
    }
}
