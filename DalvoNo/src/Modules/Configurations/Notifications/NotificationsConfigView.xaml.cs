using System.Windows.Controls;

namespace DalvoNo.Modules.Configurations.Notifications;

/// <summary>
/// Logique d'interaction pour NotificationsConfigView.xaml
/// </summary>
public partial class NotificationsConfigView : TabItem
{
    /// <summary>
    /// This class only loads the XAML for the notification settings tab.
    /// </summary>
    public NotificationsConfigView()
    {
        InitializeComponent();
    }
}
