/*
 * Code-behind for a tab page that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.ProduitsPerimes;

public partial class JournalProduitsPerimesView : TabItem
{
    public JournalProduitsPerimesView() => InitializeComponent();
}
