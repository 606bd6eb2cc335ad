/*
 * Code-behind of the transfer journal view, a TabItem that only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.TransfertsInterdepots;

public partial class TransfertInterdepotJournalView : TabItem
{
    public TransfertInterdepotJournalView() => InitializeComponent();
}
