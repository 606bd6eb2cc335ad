/*
 * Code-behind of a tab item that only loads its XAML; the data grid's scroll-change handler has no
 * body.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Configurations.Postes
{
    public partial class PostesView : TabItem
    {
        public PostesView()
        {
            InitializeComponent();
        }

        private void DataGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {

        }
    }
}
