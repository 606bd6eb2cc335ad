/*
 * Code-behind for the dialog view; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier;

public partial class PsychotropeDocumentsDialogView : UserControl
{
    public PsychotropeDocumentsDialogView()
    {
        InitializeComponent();
    }
}
