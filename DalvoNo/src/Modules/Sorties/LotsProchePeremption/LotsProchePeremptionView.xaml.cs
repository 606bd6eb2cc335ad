/*
 * Tab item code-behind whose constructor only loads its XAML markup.
 */
namespace DalvoNo.Modules.Sorties.LotsProchePeremption;
using System.Windows.Controls;

public partial class LotsProchePeremptionView : TabItem
{
    public LotsProchePeremptionView() => InitializeComponent();
}
