/*
 * Backs the cash-session journal, a read-only list of SessionSet records. Selecting a session
 * loads its cash operations and totals into the display. Two commands act only on closed sessions.
 * Reopening is allowed only from the poste that owns the session and needs a confirmation.
 * Re-closing must pass an action gate, then takes a new counted amount and a reason from a dialog
 * and copies the recomputed amounts back onto the entry. Both commands report repository failures
 * in a message box and end by refreshing the journal.
 */
using Prism.Commands;
using Prism.Common;
using Prism.Services.Dialogs;
using DalvoNo.Core.Base;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Postes;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Stock;
using DalvoNo.Modules.Tresorie.JournalCaisses.OperationsCaisses;
using DalvoNo.Core.Searching;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DalvoNo.Modules.Tresorie.JournalCaisses.Sessions
{
    public partial class SessionJournalViewModel : EntityJournal<SessionSet>
    {
        private readonly SessionRepository _sessionRepository;
        /// <summary>
        /// One operations view model is reused for every displayed session and reconfigured on each
        /// display, so only the last displayed session's operations are loaded in it.
        /// </summary>
        private readonly OperationsCaisseViewModel _operationsCaisseViewModel;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Consulted only by the re-close command, with the same resource and action names that
        /// command declares.
        /// </summary>
        private readonly ICriticalActionGate _gate;

        public ICommand ReouvrirSessionCommand { get; }
        public ICommand RecloturerSessionCommand { get; }

        /// <summary>Poste d'ouverture d'un re-open ; -1 s'il est sans objet (satellite ou aucun poste).</summary>
        private static int PosteReouvertureId =>
            PosteContext.IsRattache ? -1 : (PosteContext.Poste?.Id ?? -1);

        /// <summary>
        /// The base journal is keyed by session Id, gets isEditable false and no navigation
        /// parameters; the search and operations view models are optional.
        /// </summary>
        public SessionJournalViewModel(SessionRepository sessionRepository,
                                       EntreeJournalConfig<SessionSet> config,
                                       IDialogService dialogService,
                                       ICriticalActionGate criticalActionGate,
                                       SearchViewModel<SessionSet> searchViewModel = null,
                                       OperationsCaisseViewModel operationsCaisseViewModel = null)
            : base(sessionRepository,
                   s => s.Id,
                   config,
                   navigationParameters: null,
                   isEditable: false,
                   searchViewModel)
        {
            _sessionRepository = sessionRepository;
            _operationsCaisseViewModel = operationsCaisseViewModel;
            _dialogService = dialogService;
            _gate = criticalActionGate;
            PrimaryCommand = null;

            // Resource and Action hold the same names the gate is asked about in
            // RecloturerSessionActionAsync for the re-close command.
            ReouvrirSessionCommand = new AppCommand<SessionJournalEntity>(
                async e => await ReouvrirSessionActionAsync(e))
            {
                Caption = "↩ Réouvrir",
                ToolTip = "Réouvrir cette session clôturée pour correction",
                Resource = "JournalCaisses",
                Action = "Reouvrir"
            };

            RecloturerSessionCommand = new AppCommand<SessionJournalEntity>(
                async e => await RecloturerSessionActionAsync(e))
            {
                Caption = "↻ Re-clôturer",
                ToolTip = "Corriger le montant compté de cette session, sans la réouvrir",
                Resource = "JournalCaisses",
                Action = "Recloturer"
            };

            CurrentProjector = Projecteur;

            DisplayEntity = new DelegateCommand<SessionJournalEntity>(async session => await DisplayEntityAsync(session));
        }

        private async Task DisplayEntityAsync(SessionJournalEntity session)
        {
            if (session == null) return;

            // Filters operations to this session and injects the same predicate into the search,
            // so the reset on the next line starts from this session's filter.
            _operationsCaisseViewModel.RefreshPredicate =
                OperationCaisseCash.PourSession(session.Id);
            _operationsCaisseViewModel.SearchViewModel.InjectedAndPredicate =
                _operationsCaisseViewModel.RefreshPredicate;
            _operationsCaisseViewModel.SearchViewModel.ResetCommand.Execute(null);

            // Lance la requête des totaux puis attend le rafraîchissement
            // des opérations — les deux partent EN MÊME TEMPS.
            var totauxTask = _sessionRepository.GetTotaux(session.Id);

            // Runs the refresh on a thread-pool thread while the totals query started above is
            // still in flight; the totals are awaited only after the refresh returns.
            await Task.Run(_operationsCaisseViewModel.RefreshCommand.Execute);

            // The tuple from GetTotaux is read in the order Especes, Sorties, Tpe, and Especes
            // fills TotalEntrees.
            var (Especes, Sorties, Tpe) = await totauxTask;
            session.TotalEntrees = Especes;
            session.TotalSorties = Sorties;
            session.TotalTpe = Tpe;

            session.OperationsCaisseViewModel = _operationsCaisseViewModel;

            // Assigned last, so the view receives a session whose totals and operations are
            // already set.
            DisplayedEntity = session;
        }

        private async Task ReouvrirSessionActionAsync(SessionJournalEntity entry)
        {
            // Ignores a null selection and any session that is still open.
            if (entry == null || entry.IsOuverte) return;

            // A poste attached to another caisse is refused before the ownership check, with a
            // message naming the effective caisse.
            if (PosteContext.IsRattache)
            {
                _dialogService.ShowMessage(
                    $"Ce poste encaisse sur la caisse « {PosteContext.NomCaisseEffective} ».{Environment.NewLine}" +
                    "Une session ne peut être réouverte que depuis le poste qui porte sa caisse.",
                    "Réouverture impossible");
                return;
            }

            // Seul le poste d'ouverture peut réouvrir sa session.
            var thisPoste = PosteContext.Poste;
            // Also refuses when no poste is configured; otherwise entry.PosteSetId must equal this
            // poste's Id.
            if (thisPoste is null || entry.PosteSetId != thisPoste.Id)
            {
                _dialogService.ShowMessage(
                    "Une session ne peut être réouverte que depuis le poste qui porte sa caisse.",
                    "Réouverture impossible");
                return;
            }

            // The reopen starts only when the user answers OK.
            _dialogService.ShowConfirmation(
                $"Réouvrir la session du {entry.DateOuverture:dd/MM/yyyy} ? Le solde de clôture sera réinitialisé.",
                "Confirmation",
                r => { if (r.Result == ButtonResult.OK) ExecuteReouvrirAsync(entry); });
        }

        private async Task RecloturerSessionActionAsync(SessionJournalEntity entry)
        {
            // Same null and open-session guard as reopen, but instead of a poste check the gate
            // must grant JournalCaisses/Recloturer.
            if (entry == null || entry.IsOuverte) return;
            if (!await _gate.RequireAsync("JournalCaisses", "Recloturer")) return;

            var parameters = new DialogParameters
            {
                { "caisse", entry.Poste },
                { "dateOuverture", entry.DateOuverture },
                { "dateCloture", entry.DateCloture },
                { "montantActuel", entry.MontantCloture + entry.FondCaisse }
            };

            _dialogService.ShowDialog("RecloturerSessionView", parameters, r =>
            {
                // A cancelled dialog changes nothing; otherwise the counted amount and reason it
                // returns are handed on.
                if (r.Result != ButtonResult.OK) return;
                var montantCompte = r.Parameters.GetValue<decimal>("montantCompte");
                var motif = r.Parameters.GetValue<string>("motif");
                _ = ExecuteRecloturerAsync(entry, montantCompte, motif);
            });
        }

        private async Task ExecuteRecloturerAsync(SessionJournalEntity entry, decimal montantCompte, string motif)
        {
            // Reloads the stored SessionSet by Id instead of using the journal entry; if none is
            // found, nothing happens.
            var session = await _sessionRepository.GetFirstOrDefaultAsync(s => s.Id == entry.Id);
            if (session == null) return;

            decimal ancien;
            try
            {
                // The repository returns the previous counted amount, shown below as old → new.
                ancien = await _sessionRepository.RecloturerSession(session, montantCompte, motif);
            }
            catch (Exception ex)
            {
                _dialogService.ShowMessage(
                    $"Échec de la re-clôture : {ex.Message}",
                    "Erreur");
                return;
            }

            // Verdict from the recomputed difference: 150 gives an excess of 150.00 DA, -20 a
            // shortfall of 20.00 DA, 0 a balanced caisse.
            var diff = session.MontantDifference;
            var verdict = diff == 0 ? "la caisse est équilibrée."
                        : diff > 0 ? $"excédent de {diff:N2} DA."
                        : $"manquant de {Math.Abs(diff):N2} DA.";
            _dialogService.ShowMessage(
                $"✓ Montant compté corrigé : {ancien:N2} → {montantCompte:N2} DA.{Environment.NewLine}{verdict}",
                "Re-clôture enregistrée");

            // Reporte sur l'entrée les valeurs que le repository a recalculées.
            entry.MontantCloture = session.MontantCloture;
            entry.MontantDifference = session.MontantDifference;
            entry.MontantTheorique = session.MontantTheorique;
            entry.Observations = session.Observations;
            // Clearing and then reassigning the same object makes two real changes, so views bound
            // to the displayed entity pick up the corrected amounts.
            if (ReferenceEquals(DisplayedEntity, entry))
            {
                DisplayedEntity = null;
                DisplayedEntity = entry;
            }

            // Reloads the journal rows so they show the stored values.
            RefreshCommand.Execute();
        }

        private async Task ExecuteReouvrirAsync(SessionJournalEntity entry)
        {
            var session = await _sessionRepository.GetFirstOrDefaultAsync(s => s.Id == entry.Id);
            if (session == null) return;

            try
            {
                await _sessionRepository.ReouvrirSession(session, null);
            }
            catch (Exception ex)
            {
                _dialogService.ShowMessage(
                    $"Échec de la réouverture : {ex.Message}",
                    "Erreur");
                return;
            }

            // Synchronise le singleton SessionViewModel si c'est la session en cours
            var savedSession = await _sessionRepository.GetSessionOuverteAsync(session.PosteSetId);
            // Only when the poste now has an open session and a SessionViewModel instance exists;
            // both that view model and PrincipalViewModel.SessionCaisse then get the reopened
            // session.
            if (savedSession != null && SessionViewModel.Current is { } currentVm)
            {
                currentVm.DisplayedEntity = savedSession;
                PrincipalViewModel.SessionCaisse = savedSession;
            }

            _dialogService.ShowMessage("✓ Session réouverte.", "Information");
            RefreshCommand.Execute();
        }

        /// <summary>
        /// An unclosed session gives En cours; hours are truncated, so 2h05m gives 2h 05m and 26
        /// hours gives 26h 00m; under an hour, 45m07s gives 45m 07s.
        /// </summary>
        private static string FormatDuration(DateTime ouverture, DateTime? cloture)
        {
            if (!cloture.HasValue) return "En cours";
            var ts = cloture.Value - ouverture;
            return ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours}h {ts.Minutes:00}m"
                : $"{ts.Minutes}m {ts.Seconds:00}s";
        }
    }
}
