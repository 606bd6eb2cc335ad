namespace DalvoNo.Modules.Employes;

/// <summary>
/// Interaction logic for ConfirmationExitView.xaml
/// </summary>
public partial class ConfirmationExitView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Built from the XAML; the data context comes from the dialog service, so this constructor
    /// sets none.
    /// </summary>
    public ConfirmationExitView()
    {
        InitializeComponent();
    }
}
