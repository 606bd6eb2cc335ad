using System.Windows.Controls;

namespace DalvoNo.Modules.Configurations.Officine
{
    /// <summary>
    /// Logique d'interaction pour OfficineView.xaml
    /// </summary>
    public partial class OfficineView : TabItem
    {
        /// <summary>
        /// A TabItem, so navigation can host it in the tab region; the logic lives in
        /// OfficineViewModel.
        /// </summary>
        public OfficineView()
        {
            InitializeComponent();
        }
    }
}
