/*
 * Tab item whose constructor only loads its XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.CHIFA.Projections.NonRevenus;

public partial class ChroniquesNonRevenusView : TabItem
{
    public ChroniquesNonRevenusView()
        => InitializeComponent();
}
