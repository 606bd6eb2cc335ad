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
    /// The action is empty, so this command does nothing when invoked.
    /// </summary>
    private static void AppCommandAction() { }

    #endregion AppCommand
}
