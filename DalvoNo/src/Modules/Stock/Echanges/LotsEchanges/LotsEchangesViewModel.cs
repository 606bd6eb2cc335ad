/*
 * Supplies the header of the exchanged-lots tab: a fixed title "Détails", with no parent icon and
 * no primary command.
 */
using System.Collections.Generic;
using System.Windows.Input;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Modules.Stock.Echanges.LotsEchanges;

public class LotsEchangesViewModel : IViewModelHeader
{
    public string? IconParentCommand => null;

    public string Title => "Détails";

    public ICommand? PrimaryCommand => null;

    public IEnumerable<ICommand> SecondaryCommands => null!;
}
