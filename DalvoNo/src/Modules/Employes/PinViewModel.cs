using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using System.ComponentModel.DataAnnotations;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalvoNo.Modules.Employes
{
    /// <summary>
    /// PIN dialog: the owner's AdminPin opens an administrator session; an employee's PIN must be
    /// active, in hours and permitted, and otherwise the identity is not adopted.
    /// </summary>
    public class PinViewModel : BindableBase, IClosableDialogAware, IDialogAware
    {
        #region Fields

        private string _errorMessage;
        private bool _isBusy;

        // Si vrai, cliquer sur "Annuler" propose de fermer l'application au lieu de fermer simplement le dialogue.
        private bool _exitIfNotAuthenticated;

        // Si vrai, le changement d'employé publié ne demande pas l'annulation des éditeurs ouverts.
        private bool _suppressCancelEditors;

        // Contrôle d'accès : ressource/action à évaluer pour l'employé identifié par son PIN.
        // Renseignées via les paramètres du dialogue ; nulles si l'appelant ne veut pas de ce contrôle.
        private string _requiredResource;

        private string _requiredAction;

        // Mode « dérogation » : seul le code du titulaire est accepté (aucune session n'est adoptée).
        private bool _titulaireSeul;

        private readonly IEventAggregator _ea;
        private readonly ISecurityService _securityService;
        private readonly DbContext _db;
        private readonly Repository<OfficineSet> _repositoryOfficine;

        private readonly IDialogService _dialogService;

        /// <summary>
        /// Service de lecture des emplois du temps, utilisé pour bloquer le PIN hors horaires.
        /// </summary>
        private readonly IEmploiDuTempsService _emploiDuTempsService;
        #endregion

        #region Properties

        public string Title => "Vérification PIN";

        /// <summary>
        /// Consigne affichée dans la boîte : la dérogation administrateur impose le titulaire seul,
        /// pas n'importe quel employé du PIN.
        /// </summary>
        public string Consigne => !_titulaireSeul
            ? "Veuillez saisir votre code PIN à 4 chiffres pour valider cette opération."
            : "Saisissez le code PIN du titulaire pour autoriser cette dérogation.";

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public DelegateCommand<object> ConfirmCommand { get; }

        public ICommand CloseCommand { get; }
        #endregion

        #region Constructors

        public PinViewModel(IEventAggregator ea, ISecurityService securityService, Func<DbContext> _dbFactory, Repository<OfficineSet> repositoryOfficine, IApplicationSettings applicationSettings, IDialogService dialogService, IEmploiDuTempsService emploiDuTempsService)
        {
            _dialogService = dialogService;
            _emploiDuTempsService = emploiDuTempsService;
            // Outside multi-user mode, or when an administrator session is already open, the
            // dialog asks to close itself with a null user; RequestClose has no subscriber yet
            // inside the constructor, so this invoke may reach no one.
            if (!applicationSettings.IsMultiUserMode || securityService.IsAdminSession)
            {
                securityService.CurrentUserId = null;
                DialogParameters dialogParameters = new()
                {
                    { "AuthorizedUserId", null }
                };
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogParameters));
            }

            _ea = ea;
            _securityService = securityService;

            _repositoryOfficine = repositoryOfficine;

            // The context comes from the factory and is kept for the whole life of the view model.
            _db = _dbFactory();

            // CanExecute follows _isBusy, so a second Enter press cannot start a parallel check
            // while one is running.
            ConfirmCommand = new DelegateCommand<object>(async (p) => await OnConfirm(p), _ => !_isBusy);

            CloseCommand = new DelegateCommand(OnCancelAction);
        }

        #endregion


        /// <summary>
        /// Ferme la boîte de dialogue avec le résultat « annuler ». Si l'identification est obligatoire,
        /// propose à la place de quitter l'application.
        /// </summary>
        private void OnCancelAction()
        {
            // Si l'utilisateur annule, on quitte l'application sans identification
            if (_exitIfNotAuthenticated)
            {
                // Contourne la confirmation de fermeture de la fenêtre principale.
                _dialogService.ShowDialog("ConfirmationExitView", null, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        PrincipalViewModel.BypassCloseConfirmation = true;
                        System.Windows.Application.Current.Shutdown();
                    }
                }, "MessageBoxView");
                return;
            }
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }


        private async Task OnConfirm(object parameter)
        {
            // The PasswordBox itself is passed in as the parameter, because its Password cannot be
            // bound.
            if (parameter is PasswordBox PinBox)
            {
                string enteredPin = PinBox.Password;

                _isBusy = true;
                ConfirmCommand.RaiseCanExecuteChanged();

                try
                {
                    // Only the first officine row is read; with no row, officine is null and only
                    // employee PINs can match.
                    OfficineSet officine = _repositoryOfficine.GetFirstOrDefault(t => true);

                    // Waiver mode returns before the admin branch, so the owner's PIN here neither
                    // changes the session nor publishes a change of employee.
                    if (_titulaireSeul) // dérogation : seul le PIN du titulaire (AdminPin) est accepté
                    {
                        if (!string.IsNullOrEmpty(officine?.AdminPin) && officine.AdminPin == enteredPin)
                        {
                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                        }
                        else
                        {
                            PinBox.Clear();
                            await AfficherErreurTemporaireAsync("Seul le code PIN du titulaire autorise cette dérogation.");
                        }
                        return;
                    }

                    // An empty AdminPin never matches, so an empty entry cannot open an
                    // administrator session.
                    if (!string.IsNullOrEmpty(officine?.AdminPin) && officine.AdminPin == enteredPin) // Vérifier si le PIN correspond à celui de l'administrateur
                    {
                        // Order matters: the id is cleared and the admin flag set before the event
                        // is published, so subscribers see the admin session.
                        _securityService.CurrentUserId = null;
                        _securityService.CurrentUser = "Admin";
                        _securityService.IsAdminSession = true;

                        // On notifie le passage en session administrateur
                        _ea.GetEvent<EmployeChangedPubSubEvent>().Publish(new EmployeChangedArgs(null, !_suppressCancelEditors));

                        DialogParameters dialogParameters = new()
                        {
                            { "AuthorizedUserId", null }
                        };

                        // Fermer le dialogue en signalant que l'authentification a réussi
                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogParameters));
                    }
                    else // Vérifier si le PIN correspond à celui des employés
                    {
                        // Only active employees match; if two share a PIN, the first row returned
                        // is taken.
                        var employee = await _db.Set<EmployeSet>()
                           .Where(e => e.CodePIN == enteredPin && e.Actif)
                           .Include(e => e.Role)
                           .FirstOrDefaultAsync();

                        if (employee != null)
                        {
                            // La formule de l'officine n'inclut pas les employés : seul le titulaire se connecte.
                            if (FormuleOfficine.EmployesInclus == false)
                            {
                                PinBox.Clear();
                                await AfficherErreurTemporaireAsync("Votre formule ne comprend pas la gestion des employés : seul le titulaire se connecte.");
                                return;
                            }

                            // EstDansSesHorairesAsync treats an employee with no schedule as in
                            // hours, so only configured schedules can block.
                            if (employee.BloquerPinHorsHoraires
                                && !await _emploiDuTempsService.EstDansSesHorairesAsync(employee.Id, DateTime.Now))
                            {
                                PinBox.Clear();

                                ErrorMessage = "Hors horaires : le code PIN de cet employé n'est utilisable que pendant les plages de son emploi du temps.";
                                _isBusy = false;
                                ConfirmCommand.RaiseCanExecuteChanged();
                                await Task.Delay(5000);
                                // The message is cleared after 5 s only if it is still this one; a
                                // newer error shown meanwhile is kept.
                                if (ErrorMessage?.StartsWith("Hors horaires") == true)
                                {
                                    ErrorMessage = string.Empty;
                                }
                                return;
                            }

                            // Contrôle d'accès : l'employé identifié doit avoir le droit d'effectuer l'action
                            // demandée. Sinon son identité n'est pas adoptée.
                            if (!string.IsNullOrEmpty(_requiredResource)
                                && !await _securityService.CanExecuteAsAsync(employee.Id, _requiredResource, _requiredAction))
                            {
                                PinBox.Clear();
                                ErrorMessage = "Permission refusée : cet employé n'a pas le droit d'effectuer cette action.";
                                _isBusy = false;
                                ConfirmCommand.RaiseCanExecuteChanged();
                                await Task.Delay(5000);
                                if (ErrorMessage?.StartsWith("Permission refusée") == true)
                                {
                                    ErrorMessage = string.Empty;
                                }
                                return;
                            }

                            // The employee is published before the dialog closes, so the change of
                            // user happens even if the caller ignores the result.
                            _ea.GetEvent<EmployeChangedPubSubEvent>().Publish(new EmployeChangedArgs(employee, !_suppressCancelEditors)); // Notifier le changement d'utilisateur

                            DialogParameters dialogParameters = new()
                            {
                                { "AuthorizedUserId", employee.Id }
                            };

                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogParameters));
                        }
                        else
                        {
                            PinBox.Clear();

                            ErrorMessage = "Code PIN incorrect. Veuillez réessayer.";
                            _isBusy = false;
                            ConfirmCommand.RaiseCanExecuteChanged();
                            await Task.Delay(5000);
                            // Exact comparison, so a newer message shown during the 5 s wait is
                            // not erased.
                            if (ErrorMessage == "Code PIN incorrect. Veuillez réessayer.")
                            {
                                ErrorMessage = string.Empty;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PinBox.Clear();
                    // Any failure counts as a refusal: the dialog stays open and never closes with
                    // OK.
                    await AfficherErreurTemporaireAsync(EstPanneDeLiaison(ex)
                        ? "Serveur injoignable — vérifiez la connexion au poste serveur, puis réessayez."
                        : "Impossible de vérifier le code PIN. Réessayez.");
                }
            }
        }

        /// <summary>
        /// Détecte une panne de liaison avec le serveur Postgres par le type du pilote Npgsql quelque part 
        /// dans la chaîne d'exceptions : sans cette distinction, un serveur injoignable s'affiche comme 
        /// un PIN invalide et incite l'employé à saisir dans le vide au lieu de rétablir la liaison
        /// </summary>
        private static bool EstPanneDeLiaison(Exception ex)
        {
            // The whole InnerException chain is walked, because EF Core usually wraps the driver
            // exception.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // Matched by type name prefix, so any Npgsql exception counts without naming each
                // type.
                if ((e.GetType().FullName ?? string.Empty).StartsWith("Npgsql", StringComparison.Ordinal)
                    || e is System.Net.Sockets.SocketException || e is TimeoutException)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Message temporaire puis rétablit l'état de saisie : l'erreur disparaît toute seule et le bouton 
        /// « Valider » reprend, sans imposer de cycle Annuler/rouvrir
        /// </summary>
        private async Task AfficherErreurTemporaireAsync(string message)
        {
            ErrorMessage = message; 
            // _isBusy is reset before the delay, so the user can retry while the message is still
            // shown.
            _isBusy = false;
            ConfirmCommand.RaiseCanExecuteChanged();
            await Task.Delay(5000);
            if (ErrorMessage == message) ErrorMessage = string.Empty;
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }
        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Missing keys read as false or null, so an empty parameter set means a plain check
            // with no permission test.
            _exitIfNotAuthenticated = parameters.GetValue<bool>("ExitIfNotAuthenticated");
            _suppressCancelEditors = parameters.GetValue<bool>("SuppressCancelEditors");
            _requiredResource = parameters.GetValue<string>("RequiredResource");
            _requiredAction = parameters.GetValue<string>("RequiredAction");
            _titulaireSeul = parameters.GetValue<bool>("TitulaireSeul");
            // Consigne depends on _titulaireSeul, which is set only here, so the bound text must
            // be refreshed.
            RaisePropertyChanged(nameof(Consigne));
        }
        public event Action<IDialogResult> RequestClose;
    }
}
