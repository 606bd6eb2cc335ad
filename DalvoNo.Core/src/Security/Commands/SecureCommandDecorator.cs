using System.Windows;
using System.Windows.Input;
using DalvoNo.Core.Security.Services;

namespace DalvoNo.Core.Security.Commands;

/// <summary>
/// System security command decorator.
/// <para>
/// Everything specific to security: handler initialization and SecurityChanged —
/// NEVER in the primary functional class.
/// </para>
/// </summary>
public sealed class SecureCommandDecorator : ICommand
{
    private readonly ICommand        _inner;
    private readonly ISecurityService _security;

    /// <param name="inner">Basic command (DelegateCommand).</param>
    /// <param name="resource">Permission resource name.</param>
    /// <param name="action">Operation action.</param>
    /// <param name="security">Security service.</param>
    public SecureCommandDecorator(
        ICommand        inner,
        string          resource,
        string          action,
        ISecurityService security)
    {
        // Resource and Action are fixed at construction, which is what SecurityGuard's fast path
        // reads.
        _inner    = inner;
        _security = security;
        Resource  = resource;
        Action    = action;

        // Weak subscription, so the service does not keep this decorator alive.
        WeakEventManager<ISecurityService, EventArgs>.AddHandler(
            security,
            nameof(ISecurityService.SecurityChanged),
            OnSecurityChanged);
    }

    /// <summary>Permission resource name.</summary>
    public string Resource { get; }

    /// <summary>Operation action.</summary>
    public string Action { get; }

    public event EventHandler? CanExecuteChanged
    {
        // Also hooks RequerySuggested so the InvalidateRequerySuggested raised on security changes
        // reaches bound controls.
        add    { _inner.CanExecuteChanged += value; CommandManager.RequerySuggested += value; }
        remove { _inner.CanExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
    }

    /// <summary>
    /// Security is checked first; the inner command is asked only when permission is granted.
    /// </summary>
    public bool CanExecute(object? parameter) =>
        _security.CanExecute(Resource, Action) && _inner.CanExecute(parameter);

    /// <summary>
    /// Execute does not re-check permission; it relies on callers honoring CanExecute.
    /// </summary>
    public void Execute(object? parameter) =>
        _inner.Execute(parameter);

    private void OnSecurityChanged(object? sender, EventArgs e) =>
        CommandManager.InvalidateRequerySuggested();
}
