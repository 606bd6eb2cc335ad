/*
 * Code-behind for a WPF user control; its constructor only loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Acceuil;

public partial class AcceuilView : UserControl
{
    public AcceuilView()
    {
        // Loads the XAML markup; named elements stay null until this runs.
        InitializeComponent();
    }
}
