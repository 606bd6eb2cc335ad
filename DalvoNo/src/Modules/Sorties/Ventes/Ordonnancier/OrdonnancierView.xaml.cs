/*
 * Code-behind for the journal tab; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

public partial class OrdonnancierView : TabItem
{
    public OrdonnancierView() => InitializeComponent();
}
