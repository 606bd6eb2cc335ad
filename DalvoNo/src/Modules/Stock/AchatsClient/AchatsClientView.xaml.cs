using System.Windows.Controls;

namespace DalvoNo.Modules.Stock.AchatsClient
{
    /// <summary>
    /// Code-behind de la vue Achat client.
    /// </summary>
    public partial class AchatsClientView : TabItem
    {
        public AchatsClientView()
        {
            // Loads the XAML of the purchase tab.
            InitializeComponent();
        }
    }
}
