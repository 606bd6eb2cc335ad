/*
 * Code-behind for the summary banner control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Synthese;

public partial class SyntheseView : UserControl
{
    public SyntheseView()
    {
        InitializeComponent();
    }
}
