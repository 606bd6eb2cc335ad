/*
 * WPF tab page whose only behaviour is loading its XAML-defined layout on construction.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Details;

public partial class StatsDetailsView : TabItem
{
    public StatsDetailsView() => InitializeComponent();
}
