namespace DalvoNo.Modules.Configurations.Parametres;

/// <summary>
/// Interaction logic for ParametresView.xaml
/// </summary>
public partial class ParametresView
{
    public ParametresView()
    {
        // Loads the XAML that declares this class as a TabItem.
        InitializeComponent();
    }
}
