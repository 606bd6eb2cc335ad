using System.Windows.Input;

namespace DalvoNo.Core.UI.Input;

/// <summary>
/// Commande des boutons des gabarits (bascule de liste, jour, mois, année, aujourd'hui, effacer).
/// Sans prédicat, toujours exécutable ; l'état des boutons suit le réexamen de CommandManager.
/// </summary>
internal sealed class UiCommand : ICommand
{
    private readonly Action<object> _execute;
    private readonly Predicate<object> _canExecute;

    public UiCommand(Action<object> execute, Predicate<object> canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

    public void Execute(object parameter) => _execute(parameter);

    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
