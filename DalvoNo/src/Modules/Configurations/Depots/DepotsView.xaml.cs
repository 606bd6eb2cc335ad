using System.Windows.Controls;

namespace DalvoNo.Modules.Configurations.Depots
{
    /// <summary>
    /// Interaction logic for DepotsView.xaml
    /// </summary>
    public partial class DepotsView : TabItem
    {
        /// <summary>
        /// Standard WPF constructor that loads the XAML tab item.
        /// </summary>
        public DepotsView()
        {
            InitializeComponent();
        }

    }
}
