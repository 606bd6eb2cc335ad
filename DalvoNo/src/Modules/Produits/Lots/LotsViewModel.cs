/*
 * Exposes a static sidebar command for the lot list; running it queues, on the WPF application
 * dispatcher, a request to the principal region manager to show "StockView" in "TabRegion".
 */
using System.Windows;
using System.Windows.Threading;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Principal;

namespace DalvoNo.Modules.Produits.Lots;

[SecureResource("Lots")]
public class LotsViewModel
{
  public static AppCommand AppCommand { get; set; } = new(AppCommandAction)
  {
    Caption = "Lots",
    Icon1Path = "pack://application:,,,/Ressources/Icons/LotsSidebar1.png",
    Icon2Path = "pack://application:,,,/Ressources/Icons/LotsSidebar2.png",
    ToolTip = "Ouvre la liste des lots en stock"
  };

  /// <summary>
  /// InvokeAsync only queues the navigation, so the command returns before the view is shown.
  /// </summary>
  private static void AppCommandAction() => 
    Application.Current.Dispatcher
      .InvokeAsync( () =>
          PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", 
            "StockView")
      );
}
