/*
 * Code-behind for a tab item view that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Employes.FichesPaie
{
    public partial class FichesPaieView : TabItem
    {
        public FichesPaieView()
        {
            InitializeComponent();
        }
    }
}
