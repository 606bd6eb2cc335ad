using DalvoNo.Core.Licensing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using SecurityGateway = DalvoNo.Core.Security.SecurityGateway;
using DelegateCommand = Prism.Commands.DelegateCommand;

namespace DalvoNo.Core.Base
{
    /// <summary>
    /// Generic application command integrated with licensing, confirmation and PIN validation.
    /// </summary>
    public class AppCommand<T> : Prism.Commands.DelegateCommand<T>, INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by the constructors that take a user id; the PIN branch of Execute uses it to
        /// pass the authorised id.
        /// </summary>
        private readonly Action<T, int>? _secureAction;

        /// <summary>
        /// Empty accessors: handlers attached here are discarded, so this command never raises
        /// property changes.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }
        /// <summary>
        /// Main icon path for command (left visual cue).
        /// </summary>
        public string? Icon1Path { get; set; }
        /// <summary>
        /// Secondary icon path for command (right visual cue).
        /// </summary>
        public string? Icon2Path { get; set; }

        /// <summary>
        /// Caption displayed/resolved for licence checks.
        /// </summary>
        public string Caption { get; set; } = string.Empty;
        /// <summary>
        /// Tooltip help text.
        /// </summary>
        public string ToolTip { get; set; } = string.Empty;
        /// <summary>
        /// Optional associated data payload.
        /// </summary>
        public object? Tag { get; set; }
        /// <summary>
        /// Security resource identifier (e.g., "reporting").
        /// </summary>
        public string? Resource { get; set; }
        /// <summary>
        /// Security action identifier (e.g., "view", "manage").
        /// </summary>
        public string? Action { get; set; }
        /// <summary>
        /// Confirmation message shown when WithConfirmation is true.
        /// </summary>
        public string ConfirmationMsg { get; set; } = string.Empty;
        /// <summary>
        /// Sub-commands to append in context menus or as suggested actions.
        /// </summary>
        public IEnumerable<ICommand> Commands { get; set; } = [];
        /// <summary>
        /// When true, shows a confirmation message box before execution.
        /// </summary>
        public bool WithConfirmation { get; set; }
        /// <summary>
        /// When true, requires authorized user via SecurityGateway before executing the action.
        /// </summary>
        public bool RequirePin { get; set; }

        /// <summary>
        /// Typed constructor that calls base execute directly.
        /// </summary>
        /// <param name="executeMethod">Delegate to execute.</param>
        public AppCommand(Action<T> executeMethod) : base(executeMethod!)
        {
        }

        /// <summary>
        /// Typed constructor with canExecute predicate.
        /// </summary>
        /// <param name="executeMethod">Delegate to execute.</param>
        public AppCommand(Action<T> executeMethod, Func<T?, bool> canExecuteMethod) : base(executeMethod!, canExecuteMethod!)
        {

        }

        /// <summary>
        /// Typed constructor with canExecute predicate and a delegate receiving the authorized user id.
        /// </summary>
        /// <param name="executeMethod">Delegate to execute with the authorized user id.</param>
        public AppCommand(Action<T, int> executeMethod, Func<T?, bool> canExecuteMethod) : base(executeMethod: p => executeMethod.Invoke(p, 0),
                  canExecuteMethod: canExecuteMethod)
        {
            // The base lambda captures executeMethod before this check runs, so a null delegate
            // would otherwise fail only on execution.
            ArgumentNullException.ThrowIfNull(executeMethod, nameof(executeMethod));
            this._secureAction = (arg1, authorizedUserId) => executeMethod.Invoke(arg1, authorizedUserId);
        }

        /// <summary>
        /// Typed constructor with always-true canExecute and a delegate receiving the authorized user id.
        /// </summary>
        /// <param name="executeMethod">Delegate to execute with the authorized user id.</param>
        public AppCommand(Action<T, int> executeMethod) : base(executeMethod: p => executeMethod.Invoke(p, 0),
                 canExecuteMethod: p => true)
        {
            ArgumentNullException.ThrowIfNull(executeMethod, nameof(executeMethod));
            this._secureAction = (arg1, authorizedUserId) => executeMethod.Invoke(arg1, authorizedUserId);
        }
        /// <param name="parameter">Optional parameter.</param>
        protected async override void Execute(object? parameter)
        {
            // The licence gate runs first; a blank or whitespace caption is passed as null rather
            // than as an empty string.
            if (!PorteLicence.Autoriser(string.IsNullOrWhiteSpace(Caption) ? null : Caption))
                return;
            // Cancel or closing the box ends execution before any PIN prompt, so a declined
            // confirmation never reaches the security gateway.
            if (WithConfirmation && MessageBox.Show(ConfirmationMsg, "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK)
            {
                return;
            }

            if (RequirePin)
            {
                // Execution continues after this await, so the body resumes on the calling context
                // once the authorised user is known.
                var authorizedUserId = await SecurityGateway.GetAuthorizedUserIdAsync();
                // -1 is a cancelled PIN; null is the admin or solo session (no PIN asked), checked
                // as the admin PIN's 0: its rights pass, the licence's formula still applies.
                if (authorizedUserId < 0) return;
                // Permission is checked for the authorised user, not the session user, against
                // Resource and Action; both may be null.
                if (!await SecurityGateway.CanExecuteAsAsync(authorizedUserId ?? 0, Resource, Action))
                {
                    return;
                }

                if (_secureAction != null)
                {
                    // The parameter is cast to T here; a value of another type throws inside this
                    // async void method. The admin or solo session passes 0, as without a PIN.
                    _secureAction((T)parameter!, authorizedUserId ?? 0);
                }
                else
                {
                    // Commands built from Action<T> have no secure delegate and run without the
                    // user id even after the PIN check.
                    base.Execute(parameter);
                }
            }
            else
            {
                // Without RequirePin, commands built from Action<T, int> reach the wrapped
                // delegate with 0 as the user id.
                base.Execute(parameter);
            }

        }

    }
    /// <summary>
    /// Non-generic application command integrated with licensing, confirmation and PIN validation.
    /// </summary>
    public class AppCommand : Prism.Commands.DelegateCommand, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the delegate that receives the authorised user id; null when built from a plain
        /// Action.
        /// </summary>
        private readonly Action<int?>? _secureAction;

        /// <summary>
        /// Subscriptions are ignored, so bindings to the display properties never see changes made
        /// after binding.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }
        /// <summary>
        /// Main icon path for command (left visual cue).
        /// </summary>
        public string? Icon1Path { get; set; }
        /// <summary>
        /// Secondary icon path for command (right visual cue).
        /// </summary>
        public string? Icon2Path { get; set; }

        /// <summary>
        /// Caption displayed/resolved for licence checks.
        /// </summary>
        public string Caption { get; set; } = string.Empty;
        /// <summary>
        /// Tooltip help text.
        /// </summary>
        public string ToolTip { get; set; } = string.Empty;
        /// <summary>
        /// Optional associated data payload.
        /// </summary>
        public object? Tag { get; set; }
        /// <summary>
        /// Security resource identifier (e.g., "reporting").
        /// </summary>
        public string? Resource { get; set; }
        /// <summary>
        /// Security action identifier (e.g., "view", "manage").
        /// </summary>
        public string? Action { get; set; }
        /// <summary>
        /// Confirmation message shown when WithConfirmation is true.
        /// </summary>
        public string ConfirmationMsg { get; set; } = string.Empty;
        /// <summary>
        /// Sub-commands to append in context menus or as suggested actions.
        /// </summary>
        public IEnumerable<ICommand> Commands { get; set; } = [];
        /// <summary>
        /// When true, shows a confirmation message box before execution.
        /// </summary>
        public bool WithConfirmation { get; set; }
        /// <summary>
        /// When true, requires authorized user via SecurityGateway before executing the action.
        /// </summary>
        public bool RequirePin { get; set; }

        /// <summary>
        /// Without a secure delegate, the PIN branch of Execute falls back to this action and never
        /// passes the user id on.
        /// </summary>
        public AppCommand(Action executeMethod) : base(executeMethod)
        {
        }

        /// <param name="executeMethod">Delegate to execute.</param>
        /// <param name="canExecuteMethod">Predicate for execution.</param>
        public AppCommand(Action executeMethod, Func<bool> canExecuteMethod) : base(executeMethod, canExecuteMethod)
        {

        }

        /// <summary>
        /// Constructor with canExecute predicate and a delegate receiving the authorized user id.
        /// </summary>
        /// <param name="executeMethod">Delegate to execute with the authorized user id.</param>
        public AppCommand(Action<int?> executeMethod, Func<bool> canExecuteMethod) : base(executeMethod: () => executeMethod.Invoke(0),
                  canExecuteMethod: canExecuteMethod)
        {
            // Checked after base construction; the base lambda would only fail with a null
            // delegate when invoked.
            ArgumentNullException.ThrowIfNull(executeMethod, nameof(executeMethod));
            this._secureAction = executeMethod;
        }

        /// <summary>
        /// Constructor with always-true canExecute and a delegate receiving the authorized user id.
        /// </summary>
        /// <param name="executeMethod">Delegate to execute with the authorized user id.</param>
        public AppCommand(Action<int?> executeMethod) : base(executeMethod: () => executeMethod.Invoke(0),
                 canExecuteMethod: () => true)
        {
            ArgumentNullException.ThrowIfNull(executeMethod, nameof(executeMethod));
            this._secureAction = executeMethod;
        }

        /// <param name="parameter">Optional parameter.</param>
        protected override async void Execute(object? parameter)
        {
            if (!PorteLicence.Autoriser(string.IsNullOrWhiteSpace(Caption) ? null : Caption))
                return;

            if (WithConfirmation && MessageBox.Show(ConfirmationMsg, "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK)
            {
                return;
            }

            if (RequirePin)
            {
                await ExecuteWithPinAsync(parameter);
            }
            else
            {
                base.Execute(parameter);
            }

        }

        /// <summary>
        /// The PIN branch of Execute, once the licence gate and the confirmation have let it
        /// through.
        /// </summary>
        public async Task ExecuteWithPinAsync(object? parameter)
        {
            var authorizedUserId = await SecurityGateway.GetAuthorizedUserIdAsync();
            // -1 is a cancelled PIN. Null is the admin or solo session (no PIN asked), checked as
            // the admin PIN's 0: its rights pass, the licence's formula still applies.
            if (authorizedUserId < 0) return;
            if (!await SecurityGateway.CanExecuteAsAsync(authorizedUserId ?? 0, Resource, Action))
            {
                return;
            }

            if (_secureAction != null)
            {
                // Passes the authorised id, null for the admin or solo session.
                _secureAction(authorizedUserId);
            }
            else
            {
                base.Execute(parameter);
            }
        }
    }
}
