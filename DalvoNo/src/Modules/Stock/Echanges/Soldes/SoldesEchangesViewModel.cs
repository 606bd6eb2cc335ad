using System.Collections.Generic;
using System.Windows.Input;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;

namespace DalvoNo.Modules.Stock.Echanges.Soldes;

/// <summary>
/// Lists partner pharmacies keyed by Id to show their exchange balances.
/// </summary>
public class SoldesEchangesViewModel : EntityViewModel<PharmaciePartenaireSet>, IViewModelHeader
{
    public SoldesEchangesViewModel(Repository<PharmaciePartenaireSet> repository)
        : base(repository, p => p.Id, null)
    {
        // Charge les soldes au moment où l'onglet est construit, de sorte qu'ils
        // soient déjà visibles lors du premier affichage.
        RefreshCommand.Execute();
        // Refresh is the only action on this tab; there is no primary command.
        SecondaryCommands = new List<ICommand> { RefreshCommand };
    }

    public string IconParentCommand =>
        "pack://application:,,,/Ressources/Icons/SoldeFournisseurSidebar1.png";

    public string Title => "Soldes des pharmacies partenaires";

    public ICommand? PrimaryCommand => null;

    public IEnumerable<ICommand> SecondaryCommands { get; set; }
}
