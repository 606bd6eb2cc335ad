using System.Windows.Controls;

namespace DalvoNo.Modules.Configurations.ComptesBancaires
{
    /// <summary>
    /// Interaction logic for ComptesView.xaml
    /// </summary>
    public partial class ComptesView : TabItem
    {
        /// <summary>
        /// Standard WPF constructor that loads the XAML tab item.
        /// </summary>
        public ComptesView()
        {
            InitializeComponent();
        }
    }
}
