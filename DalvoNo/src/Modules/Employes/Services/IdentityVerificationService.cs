/*
 * Obtains the identity of the employee at the workstation. In single-user mode,
 * SetAuthorizedUserIdAsync announces the no-employee identity directly. Otherwise it opens the PIN
 * dialog behind a privacy veil, and the dialog itself publishes the chosen employee.
 * GetAuthorizedUserIdAsync returns the dialog's employee id, null when no employee PIN applies, or
 * -1 on cancel.
 */
using Prism.Events;
using Prism.Services.Dialogs;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Services
{
	public class IdentityVerificationService : IIdentityVerificationService
    {
        private readonly IEventAggregator _ea;
        private readonly Repository<OfficineSet> _repositoryOfficine;
        private readonly Repository<EmployeSet> _repositoryEmploye;
        private readonly IDialogService _dialogService;
        private readonly ISecurityService _securityService;
        private readonly IApplicationSettings _settings;
        public IdentityVerificationService(IDialogService d, ISecurityService s, IApplicationSettings set, Repository<EmployeSet> repositoryEmploye, Repository<OfficineSet> repositoryOfficine, IEventAggregator eventAggregator)
        {
            _ea = eventAggregator;
            _repositoryOfficine = repositoryOfficine;
            _repositoryEmploye = repositoryEmploye;
            _dialogService = d;
            _securityService = s;
            _settings = set;
        }

        public async Task SetAuthorizedUserIdAsync(ISecurityService securityService, bool exitIfNotAuthenticated)
        {
            // Hors mode multi-utilisateur, l'identité est réinitialisée à l'administrateur
            if (!_settings.IsMultiUserMode)
            {
                // A null employee with true asks subscribers to switch to the no-employee identity
                // and to cancel open editors.
                _ea.GetEvent<EmployeChangedPubSubEvent>().Publish(new EmployeChangedArgs(null, true));
            }
            else
            {
                // The veil stays in place while ShowDialog runs and is removed when the using
                // block ends.
                using (DalvoNo.Modules.Core.Behaviors.VoileConfidentialite.Poser())
                {
                    _dialogService.ShowDialog("PinView", new DialogParameters { { "ExitIfNotAuthenticated", exitIfNotAuthenticated } }, async r => { }, "MessageBoxView");
                }
            }
        }

        public async Task<int?> GetAuthorizedUserIdAsync()
        {
            // No prompt is needed in single-user mode or an admin session, so null is returned at
            // once.
            if (!_settings.IsMultiUserMode || _securityService.IsAdminSession)
            {
                return null;
            }
            var tcs = new TaskCompletionSource<int?>();
            _dialogService.ShowDialog("PinView", null, async r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    // After an admin PIN, AuthorizedUserId is null.
                    tcs.SetResult(r.Parameters.GetValue<int?>("AuthorizedUserId"));
                }
                else
                {
                    // -1 tells a cancel apart from the null returned after an admin PIN.
                    tcs.SetResult(-1);
                }
            }, "MessageBoxView");

            return await tcs.Task;
        }

    }
}
