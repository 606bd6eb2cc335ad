using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Prestataires;

public partial class FournisseursView : TabItem
{
    /// <summary>
    /// The view is a TabItem holding its own TabControl, so it is added as a tab in the host.
    /// </summary>
    public FournisseursView() => InitializeComponent();
}

/// <summary>
/// The sidebar command for this view model has a caption and icons but an action that does nothing.
/// </summary>
public class PrestatairesViewModel
{
    public PrestatairesViewModel()
    {
    }

    public static global::DalvoNo.Core.Base.AppCommand AppCommand { get; set; } = new(AppCommandAction)
    {
        Caption = "Prestataires",
        Icon1Path = "pack://application:,,,/Ressources/Icons/PrestatairesSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/PrestatairesSidebar2.png",
        ToolTip = "Ouvre la gestion des prestataires de services"
    };

    private static void AppCommandAction()
    {
    }
}
