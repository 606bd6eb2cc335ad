/*
 * Tab item whose constructor only loads the components declared in its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Creances;

public partial class CreancesView : TabItem
{
    public CreancesView()
    {
        InitializeComponent();
    }
}
