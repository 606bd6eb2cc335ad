/*
 * Code-behind of the supplier financials tab, a TabItem that only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Financials;

public partial class FournisseurFinancialsView : TabItem
{
    public FournisseurFinancialsView()
    {
        InitializeComponent();
    }
}
