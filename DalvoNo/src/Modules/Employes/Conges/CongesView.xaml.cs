/*
 * Code-behind for the leave tab, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Employes.Conges
{
    public partial class CongesView : TabItem
    {
        public CongesView()
        {
            InitializeComponent();
        }
    }
}
