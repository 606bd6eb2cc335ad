/*
 * Code-behind for the DCI interactions tab, which only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Produits.DCIInteractions;

public partial class DCIInteractionView : TabItem
{
    public DCIInteractionView()
    {
        InitializeComponent();
    }
}
