namespace DalvoNo.Modules.Sorties.LotsProchePeremption;

using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Extensions;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Searching.Criteria;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Enums;
using DalvoNo.Core.SqlQueryable;
using DalvoNo.Models;
using DalvoNo.Ressources.Dialogs;
using DalvoNo.Ressources.TabReordering;
using DalvoNo.Ressources.UserControls;
using DalvoNo.Ressources.UserControls.Erp26;

/// <summary>
/// Access is checked against the LotsProchePeremption resource name, which must match the rights
/// configuration.
/// </summary>
[SecureResource("LotsProchePeremption")]
public class LotsProchePeremptionViewModel : EntityViewModel<StockSet>, IViewModelHeader
{
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/SortiesSidebar1.png";

    public string Title => "Lots proche péremption";

    public ICommand PrimaryCommand => null;

    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Lots proche péremption",
        ToolTip = "Journal en lecture seule des lots en stock périmés ou proches de la péremption",
        Icon1Path = "pack://application:,,,/Ressources/Icons/ProduitsPermesSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/ProduitsPermesSidebar2.png"
    };

    private IEnumerable<ICommand> _secondaryCommands;

    /// <summary>
    /// Built on first access and cached, so bindings always see the same command list.
    /// </summary>
    public IEnumerable<ICommand> SecondaryCommands => _secondaryCommands ??=
    [
        RefreshCommand
    ];

    /// <summary>
    /// Navigation must run on the UI thread, hence the dispatcher; the tab is located by the view's
    /// type name.
    /// </summary>
    private static async Task AppCommandAction() =>
        await Application.Current.Dispatcher.InvokeAsync(
            () => Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(LotsProchePeremptionView)));
}
