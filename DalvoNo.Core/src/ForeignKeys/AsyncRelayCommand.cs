/*
 * Runs an async delegate as a WPF command that refuses re-entry: Execute sets a running flag and
 * raises CanExecuteChanged so bound controls disable, then awaits the delegate.
 */
using System.Windows.Input;

namespace DalvoNo.Core.ForeignKeys;

/// <summary>
/// Commande asynchrone simple pour WPF.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return !_isRunning;
    }

    public async void Execute(object? parameter)
    {
        if (_isRunning)
            return;

        _isRunning = true;
        RaiseCanExecuteChanged();

        try
        {
            await _execute();
        }
        finally
        {
            // Clearing the flag in finally keeps the command usable after the delegate throws; the
            // exception still escapes the async void method.
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    private void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
