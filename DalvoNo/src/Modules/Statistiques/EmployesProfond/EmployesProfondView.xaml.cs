/*
 * Code-behind for a tab item that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Statistiques.EmployesProfond;

public partial class EmployesProfondView : TabItem
{
    public EmployesProfondView()
    {
        InitializeComponent();
    }
}
