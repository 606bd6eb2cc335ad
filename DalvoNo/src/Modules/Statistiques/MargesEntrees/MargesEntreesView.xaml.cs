/*
 * Code-behind for the entry-margins tab; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.MargesEntrees;

public partial class MargesEntreesView : TabItem
{
    public MargesEntreesView()
    {
        InitializeComponent();
    }
}
