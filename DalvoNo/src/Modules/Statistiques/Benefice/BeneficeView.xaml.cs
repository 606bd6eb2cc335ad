/*
 * Code-behind of a TabItem that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.Benefice;

public partial class BeneficeView : TabItem
{
    public BeneficeView() => InitializeComponent();
}
