/*
 * Code-behind for a tab page that only builds its XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Parapharmacie;

public partial class PrincipleParapharmacieView : TabItem
{
    public PrincipleParapharmacieView()
    {
        InitializeComponent();
    }
}
