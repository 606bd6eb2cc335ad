/*
 * Code-behind that only loads the list control's XAML markup.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Prestataires;

public partial class FournisseursListView : UserControl
{
    public FournisseursListView() => InitializeComponent();
}
