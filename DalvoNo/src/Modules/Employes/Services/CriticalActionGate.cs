/*
 * Gates critical actions behind the "PinView" dialog. Outside multi-user mode both entry points
 * skip the dialog, and the async one also skips it when the cached critical-action PIN parameter
 * is off. Otherwise the dialog opens with parameters that keep open editors alive and, when a
 * resource is given, a resource/action check. The outcome is true only when the dialog closes with
 * OK.
 */
using Prism.Services.Dialogs;
using DalvoNo.Core.Security.Services;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.Core.Behaviors;
using DalvoNo.Modules.Core.Services;

namespace DalvoNo.Modules.Employes.Services
{
	/// <summary>
	/// Implémentation du garde d'actions critiques.
	/// </summary>
	public class CriticalActionGate : ICriticalActionGate
    {
        private readonly IDialogService _dialogService;
        private readonly IApplicationSettings _settings;

        public CriticalActionGate(IDialogService dialogService, IApplicationSettings settings)
        {
            _dialogService = dialogService;
            _settings = settings;
        }

        public Task<bool> RequireAsync(string resource = null, string action = null)
        {
            // Toggle du paramètre.
            if (!ParametresCache.Current.DemanderPinActionsCritiques)
                return Task.FromResult(true);

            if (!_settings.IsMultiUserMode)
                return Task.FromResult(true);

            // The dialog callback completes this task, so awaiting callers resume only after
            // PinView closes, and any non-OK result yields false.
            var tcs = new TaskCompletionSource<bool>();
            _dialogService.ShowDialog("PinView", Parametres(resource, action), r =>
            {
                tcs.SetResult(r.Result == ButtonResult.OK);
            }, "MessageBoxView");
            return tcs.Task;
        }

        public bool RequireIdentity(string resource = null, string action = null)
        {
            if (!_settings.IsMultiUserMode)
                return true;

            // Starts false, so any close other than OK denies the action.
            bool autorise = false;
            _dialogService.ShowDialog("PinView", Parametres(resource, action), r =>
            {
                autorise = r.Result == ButtonResult.OK;
            }, "MessageBoxView");
            return autorise;
        }

        private static DialogParameters Parametres(string resource, string action)
        {
            var p = new DialogParameters
            {
                // Le changement d'employé ne doit pas annuler les éditeurs ouverts.
                { "SuppressCancelEditors", true }
            };

            // With no resource, no access check is requested. With a resource, the action is
            // passed as given, even when it is null.
            if (!string.IsNullOrEmpty(resource))
            {
                p.Add("RequiredResource", resource);
                p.Add("RequiredAction", action);
            }

            return p;
        }
    }
}
