/*
 * Builds a read-only tab listing stock rows that still hold quantity and whose entry-line expiry
 * is on or before a cut-off date. The constructor fixes that cut-off, sets the filter, the sort
 * order and the projection into LotProchePeremptionEntity, and then runs the first refresh. The
 * static AppCommand opens the view by navigating the shell's TabRegion through the UI dispatcher.
 */
namespace DalvoNo.Modules.Sorties.LotsProchePeremption;

using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Ressources.UserControls;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Sorties.LignesSorties;
using System.Windows;
using System.Windows.Input;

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

    public LotsProchePeremptionViewModel(Repository<StockSet> repository)
        : base(repository, s => s.Id)
    {
        // Lots still in stock whose expiry is past or within the alert threshold of the settings.
        var limite = DateTime.Today.AddDays(ParametresCache.Current?.SeuilProchePeremptionJours ?? PeremptionHelper.SeuilParDefautJours);
        RefreshPredicate = s => s.Qte > 0 && s.LigneEntreeSet.Expiration != null && s.LigneEntreeSet.Expiration <= limite;
        RefreshOrder = "LigneEntreeSet.Expiration";
        CurrentProjector = s => new LotProchePeremptionEntity
        {
            Id = s.Id,
            Produit = s.LigneEntreeSet.Produit.NomCommercial,
            CodeBarre = s.LigneEntreeSet.CodeBarre,
            Lot = s.LigneEntreeSet.Lot,
            Expiration = s.LigneEntreeSet.Expiration,
            Depot = s.DepotSet.Designation,
            Qte = s.Qte,
            PrixVente = s.LigneEntreeSet.PrixVente,
            Net = s.LigneEntreeSet.Net,
            Valeur = s.Qte * s.LigneEntreeSet.Net,
        };
        // The first load runs only after the predicate, order and projector are set, so the first
        // query uses them.
        RefreshCommand.Execute();
    }

    private IEnumerable<ICommand> _secondaryCommands;

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public IEnumerable<ICommand> SecondaryCommands => _secondaryCommands ??=
    [
        RefreshCommand
    ];

    private static async Task AppCommandAction() =>
        await Application.Current.Dispatcher.InvokeAsync(
            () => Principal.PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(LotsProchePeremptionView)));
}
