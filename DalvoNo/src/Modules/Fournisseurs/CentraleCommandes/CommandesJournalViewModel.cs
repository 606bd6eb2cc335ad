/*
 * Drives the supplier orders journal: rows come from CommandeSet projected into journal entries,
 * newest first, filtered through the fixed search criteria. Each row action is a
 * CommandeJournalEntry command: consult loads the order lines before showing the row, status
 * changes and deletion go to CommandeRepository and then refresh the list, and reconciliation
 * opens a modal window. Status changes and deletion are refused with a message while
 * FormuleOfficine.CentraleActionsPermises returns false. The static AppCommand opens this view by
 * navigating the tab region to it.
 */
using Microsoft.Win32;
using Prism.Commands;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Searching;
using DalvoNo.Modules.Fournisseurs.CentraleCommandes.Rapprochement;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Models;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Fournisseurs.CentraleCommandes
{
    [SecureResource("CommandesJournal")]
    public class CommandesJournalViewModel : EntityViewModel<CommandeSet, Guid>, IViewModelHeader
    {
        /// <summary>
        /// Same image as the AppCommand's Icon1Path; exposed to the header through
        /// IconParentCommand.
        /// </summary>
        private const string SidebarIcon = "pack://application:,,,/Ressources/Icons/CommandesJournalSidebar1.png";
        private readonly CommandeRepository _commandeRepository;
        private readonly DalvoNo.Core.Security.Services.ISecurityService _securite;

        /// <summary>
        /// Lines are loaded before DisplayedEntity is set, so the entry is shown with its lines
        /// filled in; a null row does nothing.
        /// </summary>
        private async Task ConsultAsync(CommandeJournalEntry row)
        {
            if (row == null) return;
            row.Lignes = await _commandeRepository.GetCommandeLignesAsync(row.Id);
            DisplayedEntity = row;
        }

        /// <summary>
        /// Runs the same consult action as the "Consulter" secondary command.
        /// </summary>
        public DelegateCommand<CommandeJournalEntry> DisplayEntity { get; }

        /// <summary>
        /// Navigation goes through the dispatcher so it runs on the UI thread; the view key is the
        /// class name taken with nameof.
        /// </summary>
        static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(CommandesJournalView));
            });
        }
        /// <summary>
        /// Static, so one launcher entry is shared by every instance and exists before any view
        /// model is built.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Journal commandes",
            Icon1Path = "pack://application:,,,/Ressources/Icons/CommandesJournalSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/CommandesJournalSidebar2.png",
            ToolTip = "Ouvre le journal des commandes fournisseurs déjà créées",
        };

        /// <summary>
        /// The base class gets the repository, the key selector c.Id, and a search view model built
        /// on the repository's DbContextFactory.
        /// </summary>
        public CommandesJournalViewModel(CommandeRepository commandeRepository, DalvoNo.Core.Security.Services.ISecurityService securite)
            : base(commandeRepository, c => c.Id,
                searchViewModel: new SearchViewModel<CommandeSet>(commandeRepository.DbContextFactory, new CommandeSetFixedCriterionDefinitionFactory()))
        {
            _commandeRepository = commandeRepository;
            _securite = securite;
            // Journal rows are CommandeJournalEntry, the type its commands take.
            CurrentProjector = System.Linq.Expressions.Expression.Lambda<Func<CommandeSet, IPKable<Guid>>>(
                System.Linq.Expressions.Expression.Convert(CommandeRepository.VersJournal.Body, typeof(IPKable<Guid>)), CommandeRepository.VersJournal.Parameters);
            // Newest orders appear first.
            RefreshOrder = "Date DESC";
            DisplayEntity = new DelegateCommand<CommandeJournalEntry>(async row => await ConsultAsync(row));
            // Every action takes the selected CommandeJournalEntry; only deletion asks for
            // confirmation, with its own message.
            SecondaryCommands = new List<ICommand>
            {
                new AppCommand<CommandeJournalEntry>(async row => await ConsultAsync(row))
                {
                    Tag = "OpenCommand",
                    Caption = "Consulter",
                    Icon1Path = "/Ressources/Icons/list-24-regular.png",
                },
                new AppCommand<CommandeJournalEntry>(async c =>
                    await SetStatutAsync(c, CommandeStatut.Envoyee))
                {
                    Tag = "MarkSent",
                    Caption = "Marquer envoyée",
                    Icon1Path = "/Ressources/Icons/edit-24-regular.png",
                },
                new AppCommand<CommandeJournalEntry>(async c =>
                    await SetStatutAsync(c, CommandeStatut.Recue))
                {
                    Tag = "MarkReceived",
                    Caption = "Marquer reçue",
                    Icon1Path = "/Ressources/Icons/edit-24-regular.png",
                },
                new AppCommand<CommandeJournalEntry>(async c =>
                    await OuvrirRapprochementAsync(c))
                {
                    Tag = "Reconcile",
                    Caption = "Rapprocher",
                    Icon1Path = "/Ressources/Icons/file-search-24-regular.png",
                },
                new AppCommand<CommandeJournalEntry>(async c =>
                    await SetStatutAsync(c, CommandeStatut.Annulee))
                {
                    Tag = "MarkCancelled",
                    Caption = "Annuler",
                    Icon1Path = "/Ressources/Icons/subtract-24-regular.png",
                },
                new AppCommand<CommandeJournalEntry>(async c =>
                    await SupprimerAsync(c))
                {
                    Tag = "DeleteCommand",
                    Caption = "Supprimer",
                    Icon1Path = "/Ressources/Icons/delete-24-regular.png",
                    WithConfirmation = true,
                    ConfirmationMsg = "Supprimer définitivement cette commande et ses lignes ?",
                },
            };
        }

        /// <summary>
        /// Runs synchronously and returns a completed task; ShowDialog blocks until the
        /// reconciliation window closes, and only then is the list refreshed, so changes made there
        /// show up.
        /// </summary>
        private Task OuvrirRapprochementAsync(CommandeJournalEntry? commande)
        {
            if (commande == null) return Task.CompletedTask;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The reconciliation view model gets its own repository that opens a new
                // AppDbContext per use, the order id, a title built from the supplier name and the
                // order date (dd/MM/yyyy), and the current user id.
                var window = new RapprochementCommandeWindow(
                    new RapprochementCommandeViewModel(new RapprochementRepository(() => new AppDbContext()), commande.Id,
                        $"Réceptions et écarts — {commande.FournisseurNom} du {commande.Date:dd/MM/yyyy}", _securite.CurrentUserId))
                {
                    // Owning the dialog by the main window keeps it above that window.
                    Owner = Application.Current.MainWindow
                };
                window.ShowDialog();
                RefreshCommand.Execute();
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the new status to the database, then updates the row in place and refreshes the
        /// list.
        /// </summary>
        private async Task SetStatutAsync(CommandeJournalEntry? commande, CommandeStatut statut)
        {
            if (commande == null) return;
            // Garde-fou officine : formule Découverte (consultation seule)
            if (!FormuleOfficine.CentraleActionsPermises())
            {
                MessageBox.Show("Votre formule inclut la Centrale des commandes en découverte (consultation seule).\nPassez à une formule supérieure pour valider et suivre vos commandes.", "Centrale des commandes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // If this call throws, the row keeps its old status and no refresh happens.
            await _commandeRepository.SetCommandeStatutAsync(commande.Id, statut);
            // Dispatcher.Invoke keeps the row update and the refresh on the UI thread, whatever
            // thread the await resumed on.
            Application.Current.Dispatcher.Invoke(() =>
            {
                commande.Statut = statut;
                RefreshCommand.Execute();
            });
        }

        /// <summary>
        /// Same guard as the status change; the confirmation is asked by the command itself through
        /// WithConfirmation, before this runs.
        /// </summary>
        private async Task SupprimerAsync(CommandeJournalEntry? commande)
        {
            if (commande == null) return;
            if (!FormuleOfficine.CentraleActionsPermises())
            {
                MessageBox.Show("Votre formule inclut la Centrale des commandes en découverte (consultation seule).\nPassez à une formule supérieure pour valider et suivre vos commandes.", "Centrale des commandes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            await _commandeRepository.DeleteCommandeAsync(commande.Id);
            Application.Current.Dispatcher.Invoke(() => RefreshCommand.Execute());
        }

        public string IconParentCommand => SidebarIcon;
        public string Title => "Journal des commandes";
        /// <summary>
        /// No primary command for this header; only SecondaryCommands are offered.
        /// </summary>
        public ICommand PrimaryCommand => null;
        public IEnumerable<ICommand> SecondaryCommands { get; }
    }
}
