using Microsoft.EntityFrameworkCore;
using Prism.Commands;
using Prism.Common;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.Utils;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using Prism.Ioc;
using DalvoNo.Infrastructure;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions
{
    /// <summary>
    /// Exposes the till session of this station and drives its opening and closing; the static
    /// Current lets EnsureOpen reach the live instance.
    /// </summary>
    public partial class SessionViewModel : EntityViewModel<SessionSet>
    {
        public static SessionViewModel Current { get; private set; }

        public AppCommand OuvrirSessionCommand { get; set; }
        public AppCommand CloturerSessionCommand { get; set; }
        private readonly SessionRepository _sessionRepository;
        private readonly Repository<PosteSet> _postesRepository;
        private readonly Repository<EmployeSet> _employesRepository;
        private readonly IDialogService _dialogService;
        private readonly ISecurityService _securityService;
        private readonly ICriticalActionGate _gate;

        // Recharge périodiquement la session de la caisse partagée (poste rattaché).
        private DispatcherTimer? _surveillance;

        public static event EventHandler? SessionClotureEvent;

        // Le poste peut vendre : session ouverte, ou — poste rattaché — session ouverte
        // seulement si la caisse du poste porteur l'est. Un poste non rattaché sans session
        // propose d'en ouvrir une.
        public static bool EnsureOpen()
        {
            // A linked station never opens a session itself: it can only follow the session of the
            // till it collects for.
            if (PosteContext.IsRattache)
            {
                // Re-vérifiée à chaque appel : une session partagée peut être clôturée
                // pendant que le poste est ouvert dessus.
                Current?.RafraichirSessionPartagee();
                if (PrincipalViewModel.SessionCaisse != null) return true;
                Current?._dialogService.ShowWarning($"La caisse « {PosteContext.NomCaisseEffective} » n'a pas de session ouverte.{Environment.NewLine}Demandez son ouverture depuis le poste qui la porte.", "Avertissement", null);
                return false;
            }

            // When Current is null no dialog can be shown, so the method simply returns false.
            if (PrincipalViewModel.SessionCaisse != null) return true;
            Current?.OuvrirSessionAction();
            // Read again after the dialog, because the user may cancel, in which case no session
            // is set.
            return PrincipalViewModel.SessionCaisse != null;
        }

        /// <summary>
        /// Poste rattaché : recharge en base la session de la caisse que le poste encaisse
        /// (ouverte ou fermée par un autre poste) et l'expose au Principal. Silencieux : le
        /// refus affiché viendra de EnsureOpen.
        /// </summary>
        public void RafraichirSessionPartagee()
        {
            // Only a linked station with a known till id follows a shared session; anything else
            // leaves the state untouched.
            if (!PosteContext.IsRattache || PosteContext.CaissePosteId is not { } caisseId) return;

            SessionSet? derniereEnBase;
            try
            {
                // Only a session with no closing date counts as open, so a till closed elsewhere
                // yields null here.
                derniereEnBase = _repository.GetAll(e => e.PosteSetId == caisseId
                        && e.DateCloture == null)
                    .FirstOrDefault();
            }
            catch
            {
                // A failed read keeps the last known state rather than treating the till as
                // closed.
                return;
            }

            // Captured before the overwrite so the closing event fires only on an open-to-closed
            // transition, not on every empty poll.
            bool etaitOuverte = PrincipalViewModel.SessionCaisse != null;
            DisplayedEntity = derniereEnBase;
            PrincipalViewModel.SessionCaisse = derniereEnBase;
            if (etaitOuverte && derniereEnBase == null) RaiseSessionClosedEvent();
        }

        // Une session partagée peut être ouverte ou clôturée depuis un autre poste :
        // la recharger régulièrement permet de suivre son état, et de lever l'événement
        // de clôture si elle a été fermée entre-temps.
        private void DemarrerSurveillanceSessionPartagee()
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            // Without a WPF application there is no dispatcher and no polling.
            if (dispatcher is null) return;

            _surveillance = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromSeconds(20),
            };
            // Ticks run on the UI dispatcher, so the refresh may set DisplayedEntity and the
            // shared session directly.
            _surveillance.Tick += (_, _) => RafraichirSessionPartagee();
            _surveillance.Start();
        }

        private void CloturerSessionAction()
        {
            // Checked before anything else so a linked station never asks for identity or opens
            // the drawer.
            if (RefuserSiRattache("clôturée")) return;

            if (DisplayedEntity is not SessionSet currentSession)
            {
                _dialogService.ShowWarning("Pas de session en cours dans ce poste.", "Avertissement", null);
                return;
            }

            // Habilitation d'abord, tiroir ensuite : le tiroir ne s'ouvre qu'une fois
            // l'identité vérifiée.
            if (!_gate.RequireIdentity("JournalCaisses", "Fermer"))
                return;

            OuvrirTiroir();

            var parameters = new DialogParameters
            {
                { "caisse", PosteContext.NomCaisseEffective },
                { "employeOuverture", NomEmploye(currentSession.EmployeSetIdOuverture) },
                { "dateOuverture", currentSession.DateOuverture },
            };

            _dialogService.ShowDialog("CloturerSessionView", parameters, async result =>
            {
                // Any result other than OK leaves the session open and nothing is written.
                if (result.Result != ButtonResult.OK) return;
                decimal montantCompte = result.Parameters.GetValue<decimal>("montantCompte");
                string observations = result.Parameters.GetValue<string>("observations");

                // The screen state and the event change only once the closing is saved; if saving
                // throws, the session stays displayed.
                try
                {
                    await _sessionRepository.ClotureSession(currentSession, montantCompte, _securityService.CurrentUserId, observations);
                }
                catch (Exception ex)
                {
                    _dialogService.ShowError($"La clôture de la session a échoué : {ex.Message}", "Erreur", null);
                    return;
                }
                DisplayedEntity = null;
                PrincipalViewModel.SessionCaisse = null;
                RaiseSessionClosedEvent();

                // Notification de bilan de caisse (fond + ventes espèces = encaissement
                // attendu vs compté ⇒ écart).
                _ = NotifierClotureAsync(currentSession, montantCompte, observations, _securityService.CurrentUser);
            }, "MessageBoxView");
        }

        private static async Task NotifierClotureAsync(SessionSet session, decimal montantCompte,
            string observations, string? employe)
        {
            NotificationsOfficineService? notifications = ContainerLocator.Container.Resolve<NotificationsOfficineService>();
            if (notifications is null) return;
            // Example: a float of 5000 and 12000 in cash sales give 17000 expected; 16800 counted
            // gives a gap of -200, reported as missing.
            decimal attendu = session.FondCaisse + session.MontantTheorique;
            decimal ecart = montantCompte - attendu;
            string message = $"🧾 Clôture de caisse — {DateTime.Now:dd/MM/yyyy HH:mm}\n"
                             + $"Fond de caisse : {session.FondCaisse:N2}\n"
                             + $"Encaissé (espèces) : {session.MontantTheorique:N2}\n"
                             + $"Total attendu : {attendu:N2}\n"
                             + $"Compté : {montantCompte:N2}\n"
                             + $"Écart : {ecart:N2}{(ecart == 0 ? " ✅" : ecart > 0 ? " (excédent)" : " (manquant)")}\n"
                             + $"TPE (à rapprocher du terminal) : {session.MontantTheoriqueTPE:N2}"
                             + (string.IsNullOrWhiteSpace(observations) ? "" : "\nObservations : " + observations);
            await notifications.DeclencherAsync(TypeRegleNotification.ClotureCaisse, message,
                $"cloture-caisse-{session.Id}",
                new { caisse = session.PosteSet?.NomCaisse ?? "—", employe = string.IsNullOrWhiteSpace(employe) ? "—" : employe,
                      fondEtVentes = attendu, compte = montantCompte, ecart });
        }

        /// <summary>
        /// Poste de caisse rattaché : il encaisse sur la caisse qu'il a choisie, jamais sur
        /// la sienne — on refuse tout de suite plutôt que d'ouvrir un dialogue dont l'action
        /// raterait plus loin.
        /// </summary>
        private bool RefuserSiRattache(string action)
        {
            if (!PosteContext.IsRattache) return false;
            _dialogService.ShowWarning($"Ce poste encaisse sur la caisse « {PosteContext.NomCaisseEffective} ».{Environment.NewLine}Elle ne peut être {action} que depuis le poste qui la porte.", "Avertissement", null);
            return true;
        }

        private void OuvrirSessionAction()
        {
            if (RefuserSiRattache("ouverte")) return;

            if (DisplayedEntity is SessionSet)
            {
                _dialogService.ShowWarning("Une session est déjà ouverte.", "Avertissement", null);
                return;
            }

            // The station is identified by the disk serial number of this PC; without a matching
            // record no session can be opened.
            var poste = _postesRepository.GetFirstOrDefault(p => p.NumeroSerie == Helpers.NumeroSerieDisque);
            if (poste == null)
            {
                _dialogService.ShowError("Aucun poste de caisse n'a été trouvé dans ce PC", "Erreur", null);
                return;
            }

            // The identity check comes after the station lookup, so an unknown PC is refused
            // without prompting for credentials.
            if (!_gate.RequireIdentity("JournalCaisses", "Ouvrir"))
                return;

            var parameters = new DialogParameters
            {
                { "caisse", poste.NomCaisse },
                { "employe", string.IsNullOrWhiteSpace(_securityService.CurrentUser) ? "—" : _securityService.CurrentUser },
                { "fondCaisse", poste.FondCaisse },
                { "isFondCaisseFix", poste.IsFondCaisseFix },
            };

            _dialogService.ShowDialog("OuvrirSessionView", parameters, result =>
            {
                if (result.Result != ButtonResult.OK) return;
                decimal fondCaisse = result.Parameters.GetValue<decimal>("fondCaisse");
                string observations = result.Parameters.GetValue<string>("observations");

                // NouveauCommand fills PosteSetId and DateOuverture through
                // OnNouveauCommandExecuted before the dialog values are set.
                NouveauCommand.Execute();
                Entity.FondCaisse = fondCaisse;
                Entity.Observations = observations;
                // With no current user id, 0 is stored, which NomEmploye later shows as "Admin".
                Entity.EmployeSetIdOuverture = _securityService.CurrentUserId.GetValueOrDefault();
                // The journal names the opener through EmployeSet; the administrator (0) has none.
                Entity.EmployeSetId = Entity.EmployeSetIdOuverture > 0 ? Entity.EmployeSetIdOuverture : null;
                // The save runs asynchronously: once stored, AfterValiderNouveau
                // (OnEntitySelectedInGrid) makes the session displayed and current.
                ValiderCommand.Execute();
                OuvrirTiroir();
            }, "MessageBoxView");
        }

        /// <summary>
        /// Ouvre le tiroir de la caisse dans une tâche d'arrière-plan, hors du dispatcher UI,
        /// pour ne pas figer l'interface. Sur un poste de caisse rattaché, aucune ouverture
        /// n'est tentée.
        /// </summary>
        private static void OuvrirTiroir()
        {
            if (PosteContext.IsRattache) return;

            _ = Task.Run(() =>
            {
                try { TiroirCaissePhysique.Ouvrir(); } catch { /* le tiroir ne doit pas empêcher l'opération caisse */ }
            });
        }

        /// <summary>Nom de l'employé ; « Admin » pour l'identifiant 0.</summary>
        private string NomEmploye(int employeId)
        {
            // 0 is read as the administrator, not as a missing employee.
            if (employeId == 0) return "Admin";
            var employe = _employesRepository.GetFirstOrDefault(e => e.Id == employeId);
            if (employe is null) return "—";
            string nom = $"{employe.Nom} {employe.Prenom}".Trim();
            return string.IsNullOrWhiteSpace(nom) ? "—" : nom;
        }

        public void RaiseSessionClosedEvent()
        {
            SessionClotureEvent?.Invoke(this, EventArgs.Empty);
        }

        private void OnNouveauCommandExecuted(object? s, EventArgs e)
        {
            // Same disk-serial lookup as at opening; if nothing matches, the new entity keeps no
            // station and no date.
            var poste = _postesRepository.GetFirstOrDefault(p => p.NumeroSerie == Helpers.NumeroSerieDisque);

            if (poste != null)
            {
                Entity.PosteSetId = poste.Id;
                Entity.DateOuverture = DateTime.Now;
            }
            else
            {
                _dialogService.ShowError("Aucun poste de caisse n'a été trouvé dans ce PC", "Erreur", null);
            }
        }

        private void OnEntitySelectedInGrid(object? s, EventArgs e)
        {
            // Une sélection vide ne remplace pas la session affichée.
            if (s is SessionSet dpm)
            {
                DisplayedEntity = dpm;
                PrincipalViewModel.SessionCaisse = dpm;
            }
        }
    }
}
