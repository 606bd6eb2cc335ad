/*
 * Code-behind for the entry-line edit view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.Lots.ModifierLigne;

public partial class ModifierLigneEntreeView : UserControl
{
    public ModifierLigneEntreeView()
    {
        InitializeComponent();
    }
}
