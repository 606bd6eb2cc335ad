using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.AchatsClient
{
    /// <summary>
    /// Onglet journal des achats clients.
    /// </summary>
    public partial class AchatsClientJournalView : TabItem
    {
        public AchatsClientJournalView()
        {
            // Loads the XAML of the journal tab.
            InitializeComponent();
        }
    }
}
