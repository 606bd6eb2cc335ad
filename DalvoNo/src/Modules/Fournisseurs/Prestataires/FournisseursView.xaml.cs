/*
 * Code-behind for a tab view, paired with a view model whose static sidebar command opens that
 * view in the main tab region.
 */
using System.Windows.Controls;

namespace DalvoNo.Modules.Fournisseurs.Prestataires;

public partial class FournisseursView : TabItem
{
    public FournisseursView() => InitializeComponent();
}

public class PrestatairesViewModel
{
    public PrestatairesViewModel()
    {
    }

    /// <summary>
    /// Static, so one command instance is shared by every place that binds to it.
    /// </summary>
    public static global::DalvoNo.Core.Base.AppCommand AppCommand { get; set; } = new(AppCommandAction)
    {
        Caption = "Prestataires",
        Icon1Path = "pack://application:,,,/Ressources/Icons/PrestatairesSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/PrestatairesSidebar2.png",
        ToolTip = "Ouvre la gestion des prestataires de services"
    };

    /// <summary>
    /// Navigation is queued on the UI dispatcher and not awaited, so the command returns before the
    /// tab opens.
    /// </summary>
    private static void AppCommandAction() => System.Windows.Application.Current.Dispatcher.InvokeAsync(()
        => DalvoNo.Modules.Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(FournisseursView)));
}
