/*
 * Code-behind for a tab page that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Regularisation;

public partial class RegularisationView : TabItem
{
    public RegularisationView() => InitializeComponent();
}
