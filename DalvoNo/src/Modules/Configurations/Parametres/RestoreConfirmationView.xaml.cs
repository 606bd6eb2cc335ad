using System.Windows.Controls;

namespace DalvoNo.Modules.Configurations.Parametres;

/// <summary>
/// Logique d'interaction pour RestoreConfirmationView.xaml
/// </summary>
public partial class RestoreConfirmationView : UserControl
{
    /// <summary>
    /// This class only loads the XAML; the confirmation logic lives in the view model.
    /// </summary>
    public RestoreConfirmationView()
    {
        InitializeComponent();
    }
}
