/*
 * Code-behind for the monthly comparison tab; it only loads the XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.ComparaisonMois
{
    public partial class ComparaisonMoisView : TabItem
    {
        public ComparaisonMoisView()
        {
            InitializeComponent();
        }
    }
}
