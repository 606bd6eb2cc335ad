/*
 * Lists reservation requests from the online shop and drives their processing. ChargerAsync reads
 * up to 300 requests, rebuilds Demandes on the UI dispatcher and restores the selected row by id.
 * Status commands go through TransitionnerAsync, which sends the displayed local status along with
 * the target status, shows any InvalidOperationException as a warning, and reloads only on
 * success. Cancelling also needs a reason and a confirmation. Cashing in asks the encaissement
 * service to prepare the lines, warns about discrepancies, then opens VenteLibreView with the
 * lines and the request id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Boutique.Services;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.Core;
using DalvoNo.Modules.Tresorie.JournalCaisses.Sessions;

namespace DalvoNo.Modules.Sorties.Ventes.CommandesEnLigne
{
    /// <summary>
    /// Panneau des demandes de réservation envoyées depuis la boutique en ligne du portail.
    /// Cet écran permet de les traiter — confirmer, préparer, expédier, injoignable, annuler —
    /// puis de les encaisser via la vente libre pré-remplie.
    /// </summary>
    [SecureResource("CommandesEnLigne")]
    public class CommandesEnLigneViewModel : BindableBase, IViewModelHeader, INavigationAware
    {
        private readonly CommandeBoutiqueEnLigneRepository _repository;
        private readonly IBoutiqueEncaissementService _encaissementService;
        private readonly Func<Microsoft.EntityFrameworkCore.DbContext> _dbFactory;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Demandes affichées. Cliquer une ligne ouvre son panneau de traitement
        /// (<see cref="Selection"/>).
        /// </summary>
        public ObservableCollection<CommandeBoutiqueAffichage> Demandes { get; } = new();

        private CommandeBoutiqueAffichage? _selection;
        public CommandeBoutiqueAffichage? Selection
        {
            get => _selection;
            set => SetProperty(ref _selection, value);
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string Title { get; } = "Commandes en ligne";

        /// <summary>
        /// Static, so it exists without an instance of this view model; its action navigates
        /// TabRegion to CommandesEnLigneView.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
        {
            Caption = "Commandes en ligne",
            ToolTip = "Demandes de réservation reçues depuis la boutique en ligne du portail",
            Icon1Path = "pack://application:,,,/Ressources/Icons/SortiesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/SortiesSidebar2.png",
        };

        public AppCommand RefreshCommand { get; }
        public DelegateCommand<CommandeBoutiqueAffichage> ConfirmerCommand { get; }
        public DelegateCommand<CommandeBoutiqueAffichage> PreparerCommand { get; }
        public DelegateCommand<CommandeBoutiqueAffichage> ExpedierCommand { get; }
        public DelegateCommand<CommandeBoutiqueAffichage> InjoignableCommand { get; }
        public DelegateCommand<CommandeBoutiqueAffichage> AnnulerCommand { get; }
        public DelegateCommand<CommandeBoutiqueAffichage> EncaisserCommand { get; }
        public DelegateCommand<string> AppelerCommand { get; }

        /// <summary>Pas de commande principale : la barre du bas ne propose que l'actualisation.</summary>
        public ICommand? PrimaryCommand => null;

        private System.Collections.Generic.IEnumerable<ICommand>? _secondaryCommands;
        /// <summary>
        /// Built on first read and cached, so every binding receives the same array.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ICommand>? SecondaryCommands =>
            _secondaryCommands ??= new[] { (ICommand)RefreshCommand };

        public string IconParentCommand => AppCommand.Icon1Path;

        public CommandesEnLigneViewModel(
            CommandeBoutiqueEnLigneRepository repository,
            IBoutiqueEncaissementService encaissementService,
            Func<Microsoft.EntityFrameworkCore.DbContext> dbFactory,
            IDialogService dialogService)
        {
            _repository = repository;
            _encaissementService = encaissementService;
            _dbFactory = dbFactory;
            _dialogService = dialogService;

            RefreshCommand = new AppCommand(async () => await ChargerAsync())
            {
                Caption = "Actualiser",
                Icon1Path = "pack://application:,,,/Ressources/Icons/iconReset.png",
                ToolTip = "Recharge les demandes de réservation (synchronisées par l'agent)",
            };

            // Each command discards the returned task; a null row parameter is handled inside the
            // called method, which then does nothing.
            ConfirmerCommand = new DelegateCommand<CommandeBoutiqueAffichage>(a =>
                _ = TransitionnerAsync(a, StatutCommandeBoutiqueLocal.Confirmee));
            PreparerCommand = new DelegateCommand<CommandeBoutiqueAffichage>(a =>
                _ = TransitionnerAsync(a, StatutCommandeBoutiqueLocal.Preparee));
            ExpedierCommand = new DelegateCommand<CommandeBoutiqueAffichage>(a =>
                _ = TransitionnerAsync(a, StatutCommandeBoutiqueLocal.Expediee));
            InjoignableCommand = new DelegateCommand<CommandeBoutiqueAffichage>(a =>
                _ = TransitionnerAsync(a, StatutCommandeBoutiqueLocal.Injoignable));
            AnnulerCommand = new DelegateCommand<CommandeBoutiqueAffichage>(a =>
                _ = AnnulerAsync(a));
            EncaisserCommand = new DelegateCommand<CommandeBoutiqueAffichage>(a =>
                _ = EncaisserAsync(a));
            AppelerCommand = new DelegateCommand<string>(Appeler);

            // The constructor starts a first load without awaiting it, and OnNavigatedTo starts
            // another load on each navigation to the screen.
            _ = ChargerAsync();
        }

        private async Task ChargerAsync()
        {
            IsLoading = true;
            try
            {
                // At most 300 requests are fetched per reload.
                List<CommandeBoutiqueEntranteSet> demandes = await _repository.GetDemandesAsync(300);
                // Demandes is bound to the view, so it is cleared and refilled on the dispatcher
                // thread.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The selected id is captured before Clear because the wrappers are rebuilt;
                    // the new wrapper with the same Id becomes Selection, so the open processing
                    // panel follows the reloaded data.
                    Guid? idSel = Selection?.Commande.Id;
                    Demandes.Clear();
                    foreach (CommandeBoutiqueEntranteSet c in demandes)
                    {
                        var affichage = new CommandeBoutiqueAffichage
                        {
                            Commande = c,
                            Lignes = CommandeBoutiqueEnLigneRepository.DeserialiserLignes(c.LignesJson),
                        };
                        Demandes.Add(affichage);
                        if (idSel != null && c.Id == idSel) Selection = affichage;
                    }
                });
            }
            catch
            {
            }
            finally
            {
                // Resets the busy flag whether the load succeeded or threw.
                IsLoading = false;
            }
        }

        private async Task TransitionnerAsync(CommandeBoutiqueAffichage? affichage, StatutCommandeBoutiqueLocal nouveauStatut, string? motif = null)
        {
            if (affichage == null) return;
            try
            {
                // Both the status shown on screen and the target status are passed to the
                // repository, which may reject the change with an InvalidOperationException.
                await _repository.ChangerStatutAsync(affichage.Commande.Id, affichage.Commande.StatutLocal, nouveauStatut, motif);
            }
            catch (InvalidOperationException ex)
            {
                // On rejection the list is not reloaded; only the message from the repository is
                // shown.
                _dialogService.ShowWarning(ex.Message);
                return;
            }
            // The list is reloaded so the row and its available actions reflect the new status.
            await ChargerAsync();
        }

        private Task AnnulerAsync(CommandeBoutiqueAffichage? affichage)
        {
            // PeutAnnuler and the reason typed on the row are checked before any dialog appears.
            if (affichage == null || !affichage.PeutAnnuler) return Task.CompletedTask;
            if (string.IsNullOrWhiteSpace(affichage.MotifAnnulation))
            {
                _dialogService.ShowWarning("Un motif est obligatoire pour annuler une demande.");
                return Task.CompletedTask;
            }

            // The transition runs later in the confirmation callback, so the task returned below
            // completes before the cancellation itself happens.
            _dialogService.ShowConfirmation(
                $"Annuler la demande {affichage.Commande.Numero} de « {affichage.Commande.NomClient} » ?\n\n" +
                $"Le client en sera informé par le portail.",
                "Annuler la demande",
                async result =>
                {
                    if (result.Result != ButtonResult.OK) return;
                    await TransitionnerAsync(affichage, StatutCommandeBoutiqueLocal.Annulee, affichage.MotifAnnulation);
                });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Encaisse la demande : ouvre <c>VenteLibreView</c> pré-remplie avec les lignes préparées
        /// par <see cref="IBoutiqueEncaissementService"/>. Si des produits posent problème, ou si le
        /// montant a changé, un avertissement liste les écarts avant que la vente ne parte.
        /// Refuse si la caisse est fermée.
        /// </summary>
        private async Task EncaisserAsync(CommandeBoutiqueAffichage? affichage)
        {
            // EnsureOpen refuses the operation when the cash session is not open.
            if (affichage == null || !affichage.PeutEncaisser) return;
            if (!SessionViewModel.EnsureOpen()) return;

            PreparationEncaissement preparation;
            try
            {
                preparation = await _encaissementService.PreparerAsync(affichage.Commande.Id);
            }
            catch (InvalidOperationException ex)
            {
                _dialogService.ShowWarning(ex.Message);
                await ChargerAsync(); // la demande n'est plus encaissable : relire la liste
                return;
            }

            // When nothing could be prepared, the user gets a warning and no sale is opened.
            if (preparation.RienAPreparer)
            {
                _dialogService.ShowWarning(
                    "Rien à encaisser pour la demande " + affichage.Commande.Numero + " : aucun produit n'a pu être résolu " +
                    "(lignes vides, ou catalogue introuvable).");
                return;
            }

            // For example, two problems plus a changed amount produce two bullet lines followed by
            // the announced and real amounts, each formatted with two decimals, and the sale opens
            // only if the user answers OK.
            if (preparation.Problemes.Count > 0)
            {
                string liste = string.Join("\n", preparation.Problemes.Select(p => "• " + p.Produit + " — " + p.Raison));
                string adaptation = preparation.MontantADerive
                    ? $"\n\nMontant annoncé au client : {preparation.MontantDemande:N2} DA — " +
                      $"montant réel à encaisser : {preparation.MontantPrepare:N2} DA."
                    : "";
                if (!await ConfirmerAsync(
                        $"La préparation de la demande {affichage.Commande.Numero} signale :\n\n{liste}{adaptation}\n\n" +
                        "Continuer quand même ?",
                        "Écarts détectés avant encaissement"))
                    return;
            }

            // The lines are copied to a list and sent with the request id under these keys, which
            // the receiving sale view reads.
            NavigationParameters p = new NavigationParameters();
            p.Add("LignesBoutique", preparation.Lignes.ToList());
            p.Add("CommandeBoutiqueId", affichage.Commande.Id);
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "VenteLibreView", p);
        }

        /// <summary>
        /// Wraps the callback-based confirmation dialog in a task so it can be awaited; the task
        /// completes only when the callback runs.
        /// </summary>
        private Task<bool> ConfirmerAsync(string message, string titre)
        {
            var tcs = new TaskCompletionSource<bool>();
            _dialogService.ShowConfirmation(message, titre, r => tcs.SetResult(r.Result == ButtonResult.OK));
            return tcs.Task;
        }

        /// <summary>
        /// The number is first copied to the clipboard, then a tel: URI is opened through the
        /// shell; each step ignores its own failure, so the copy still works when no tel: handler
        /// is installed.
        /// </summary>
        private static void Appeler(string? telephone)
        {
            if (string.IsNullOrWhiteSpace(telephone)) return;
            try { Clipboard.SetText(telephone); } catch { }
            try { Process.Start(new ProcessStartInfo("tel:" + telephone) { UseShellExecute = true }); } catch { /* pas de handler tel: */ }
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            _ = ChargerAsync();
        }

        /// <summary>
        /// Always true, so Prism reuses this instance rather than creating another on each
        /// navigation.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        private static async Task AppCommandAction()
        {
            // The navigation request is run through the application dispatcher.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(CommandesEnLigneView));
            });
        }
    }
}
