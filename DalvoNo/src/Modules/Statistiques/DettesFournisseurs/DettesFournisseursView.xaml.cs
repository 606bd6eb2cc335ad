/*
 * Code-behind for the supplier debts tab; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.DettesFournisseurs;

public partial class DettesFournisseursView : TabItem
{
    public DettesFournisseursView() => InitializeComponent();
}
