using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.Inventaires;

/// <summary>
/// Inventaires journal tab item.
/// </summary>
public partial class InventairesJournalView : TabItem
{
    public InventairesJournalView()
    {
        // Loads the XAML markup of the tab.
        InitializeComponent();
    }
}
