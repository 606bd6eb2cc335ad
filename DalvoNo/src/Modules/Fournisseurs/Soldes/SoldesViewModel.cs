/*
 * Provides a static sidebar command, labelled for supplier balances, that opens the supplier
 * financials view in the main tab region. It has no instance state.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Fournisseurs.Soldes;

public class SoldesViewModel
{
    #region Properties

    /// <summary>
    /// This static command is the sidebar entry for supplier balances.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new(AppCommandAction)
    {
        Caption = "Soldes fournisseurs",
        Icon1Path = "pack://application:,,,/Ressources/Icons/SoldeFournisseurSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/SoldeFournisseurSidebar2.png",
        ToolTip = "Ouvre les soldes dus aux fournisseurs",
    };

    #endregion Properties

    #region AppCommand

    /// <summary>
    /// Navigation is posted to the UI dispatcher and not awaited. It targets
    /// FournisseurFinancialsView in TabRegion, and PrincipalViewModel.RegionManager must be set
    /// before the command runs.
    /// </summary>
    private static void AppCommandAction() => System.Windows.Application.Current.Dispatcher.InvokeAsync(()
        => PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(Financials.FournisseurFinancialsView)));

    #endregion AppCommand
}
