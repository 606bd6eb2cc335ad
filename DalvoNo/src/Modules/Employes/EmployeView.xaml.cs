namespace DalvoNo.Modules.Employes;

/// <summary>
/// Interaction logic for EmployeView.xaml
/// </summary>
public partial class EmployeView : System.Windows.Controls.TabItem
{
    /// <summary>
    /// Tab item whose layout is defined entirely in EmployeView.xaml.
    /// </summary>
    public EmployeView()
    {
        InitializeComponent();
    }
}
