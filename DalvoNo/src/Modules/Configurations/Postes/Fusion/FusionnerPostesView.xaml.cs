/*
 * Code-behind for the merge dialog's view; it only loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows.Controls;


namespace DalvoNo.Modules.Configurations.Postes.Fusion
{
    /// <summary>
    /// Logique d'interaction pour FusionnerPostesView.xaml
    /// </summary>
    public partial class FusionnerPostesView : UserControl
    {
        public FusionnerPostesView()
        {
            InitializeComponent();
        }
    }
}
