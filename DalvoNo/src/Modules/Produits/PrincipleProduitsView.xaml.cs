/*
 * Code-behind for the products tab item; the constructor only loads its XAML markup, with no other
 * logic.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits
{
    /// <summary>Logique d'interaction pour PrincipleProduitsView.xaml</summary>
    public partial class PrincipleProduitsView : TabItem
    {
        public PrincipleProduitsView()
        {
            InitializeComponent();
        }
    }
}
