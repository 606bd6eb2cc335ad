/*
 * Tab item whose code-behind only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Controles;

public partial class ControlesView : TabItem
{
    public ControlesView() => InitializeComponent();
}
