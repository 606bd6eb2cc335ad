namespace DalvoNo.Modules.Sorties.LotsSorties;

using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Searching.Criteria;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Enums;
using DalvoNo.Models;
using DalvoNo.Ressources.Dialogs;
using DalvoNo.Ressources.TabReordering;
using DalvoNo.Ressources.UserControls;

/// <summary>
/// Journal en lecture seule des lignes de sortie, tous canaux confondus.
/// </summary>
[SecureResource("LotsSorties")]
public class LotsSortiesViewModel : EntityViewModel<LigneSortieSet>, IViewModelHeader, IJournalTaillePageMinimale
{
    // == Propriétés ==

    /// <inheritdoc />
    public int TaillePageMinimale => 200;

    /// <summary>
    /// The parent icon is shared with the other outgoing-stock screens, while the command icons
    /// below are specific.
    /// </summary>
    public string IconParentCommand => "pack://application:,,,/Ressources/Icons/SortiesSidebar1.png";

    public string Title => "Lots sorties";

    public ICommand PrimaryCommand => null;

    private IEnumerable<ICommand> _secondaryCommands;

    /// <summary>
    /// The list is built on first access and then reused, so the same command instances are always
    /// returned.
    /// </summary>
    public IEnumerable<ICommand> SecondaryCommands =>
        _secondaryCommands ??= [RefreshCommand];

    /// <summary>
    /// Static command shared by every instance; running it opens the view in TabRegion on the UI
    /// thread through the dispatcher.
    /// </summary>
    public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
    {
        Caption = "Lots sorties",
        ToolTip = "Journal en lecture seule de toutes les lignes de sortie (tous canaux)",
        Icon1Path = "pack://application:,,,/Ressources/Icons/LotsSidebar1.png",
        Icon2Path = "pack://application:,,,/Ressources/Icons/LotsSidebar2.png"
    };

    // == Méthodes ==

    private static async Task AppCommandAction() =>
        await Application.Current.Dispatcher.InvokeAsync(
            () => Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(LotsSortiesView)));
}
