/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Sorties.LignesSorties;

public partial class LigneSortieView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the controls declared in the XAML.
    /// </summary>
    public LigneSortieView() => InitializeComponent();
}
