/*
 * Code-behind for the prescription photo capture dialog view; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier {
    public partial class OrdonnancierCaptureDialogView : UserControl {
        public OrdonnancierCaptureDialogView() { InitializeComponent(); }
    }
}
