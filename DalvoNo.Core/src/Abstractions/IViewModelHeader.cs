/*
 * Header contract for view models: a title, an IconParentCommand string, one primary command and
 * any number of secondary commands.
 */
using System.Windows.Input;

namespace DalvoNo.Core.Abstractions;

public interface IViewModelHeader
{
    string IconParentCommand { get; }
    string Title { get; }
    ICommand PrimaryCommand { get; }
    IEnumerable<ICommand> SecondaryCommands { get; }
}
