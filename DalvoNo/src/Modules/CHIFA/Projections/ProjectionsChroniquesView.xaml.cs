/*
 * WPF tab page code-behind that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Projections
{
    public partial class ProjectionsChroniquesView : TabItem
    {
        public ProjectionsChroniquesView()
        {
            InitializeComponent();
        }
    }
}
