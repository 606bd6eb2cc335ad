/*
 * Code-behind of the balance tab; it only loads its XAML.
 */
using System.Windows.Controls;


namespace DalvoNo.Modules.Statistiques.GrandLivre;

public partial class GrandLivreView : TabItem
{
    public GrandLivreView()
    {
        this.InitializeComponent();
    }
}
