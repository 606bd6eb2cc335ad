/*
 * Drives the screen that manages postes, which are workstations keyed by their disk serial number:
 * it builds the toolbar commands, guards saving with caisse-attachment rules, and runs a merge of
 * duplicate postes. Saving goes through ValiderIPKableAction, which checks the PosteCaisseId and
 * IsCaisse pairing before calling the base save, then refreshes PosteContext and the
 * CaissesDisponibles list. Merging goes from a selection dialog to a confirmation, then an
 * authorization gate, then PostesRepository.MergePostesAsync, followed by the same refreshes. A
 * static AppCommand navigates to the screen, and each arrival reloads the list.
 */
using Prism.Services.Dialogs;
using FluentValidation;
using DalvoNo.Core;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Utils;
using DalvoNo.Models;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Configurations.Postes
{
    [SecureResource("Postes")]
    public class PostesViewModel : EntityViewModel<PosteSet>, IViewModelHeader, Prism.Regions.INavigationAware
    {
        #region Propriété

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ParametresSidebar1.png";

        public string Title => "Postes";

        public ICommand PrimaryCommand { get; private set; }

        public IEnumerable<ICommand> SecondaryCommands { get; private set; }

        private PosteSet posteSet;
        public PosteSet PosteSet
        {
            get { return posteSet; }
            set { SetProperty(ref posteSet, value); }
        }

        /// <summary>
        /// Postes qui portent une caisse physique — proposés comme rattachement
        /// dans l'onglet Général.
        /// </summary>
        public ObservableCollection<ForeignKeyEntity> CaissesDisponibles { get; } = new();

        // Repository typé conservé pour les méthodes métier (MergePostesAsync) ;
        // _repository (base) sert au CRUD générique.
        private readonly PostesRepository _postesRepository;
        private readonly IDialogService _dialogService;
        private readonly ICriticalActionGate _gate;

        /// <summary>
        /// The same PostesRepository instance is handed to the base as the generic repository, with
        /// Id as the key, and kept here typed for the merge call.
        /// </summary>
        public PostesViewModel(PostesRepository repository, IDialogService dialogService, ICriticalActionGate criticalActionGate) : base(repository, p => p.Id)
        {
            _postesRepository = repository;
            _dialogService = dialogService;
            _gate = criticalActionGate;
            NouveauCommand.Caption = "Nouveau poste";
            NouveauCommand.Icon1Path = "pack://application:,,,/Ressources/Icons/IconPlus.png";
            ValiderCommand.RequirePin = true;

            PrimaryCommand = NouveauCommand;
            SecondaryCommands = new List<ICommand>
            {
                RefreshCommand,
                new AppCommand(async () => await FusionnerPostesAction())
                {
                    Caption = "Fusionner",
                    ToolTip = "Fusionne plusieurs postes en doublon dans un poste principal",
                    Icon1Path = "pack://application:,,,/Ressources/Icons/FusionnerClients.png",
                    Resource = "Postes",
                    Action = "Fusionner"
                }
            };
            // L'édition (mettre à jour / supprimer) passe dans « Plus ».
            MoreActionsCommands = new[] { UpdateCommand, DeleteCommand };
            // Each new entry is stamped with this machine's disk serial, and the caisse list is
            // reloaded so the attachment choices are current.
            AfterNouveau += (s, e) => {
                // Seul champ que l'utilisateur ne saisit jamais : le numéro de série
                // disque de la machine.
                Entity.NumeroSerie = Helpers.NumeroSerieDisque;
                ChargerCaissesDisponibles();
            };

            // Initial load, so the attachment list is filled before the first form opens.
            ChargerCaissesDisponibles();
            PageSize = 0;
        }

        /// <summary>
        /// (Re)charge les postes qui portent une caisse.
        /// </summary>
        private void ChargerCaissesDisponibles()
        {
            try
            {
                // Only postes with IsCaisse qualify, and the label falls back to NomPC when
                // NomCaisse is blank: a caisse with NomCaisse "  " and NomPC "PC-02" is listed as
                // "PC-02", then sorted by that label.
                var caisses = _repository.GetAll(p => p.IsCaisse)
                    .Select(p => new ForeignKeyEntity { Id = p.Id, Value = string.IsNullOrWhiteSpace(p.NomCaisse) ? p.NomPC : p.NomCaisse })
                    .OrderBy(p => p.Value)
                    .ToList();
                // The collection is get-only, so it is cleared and refilled in place rather than
                // replaced; the query runs before the clear, so a failure leaves the previous
                // contents untouched.
                CaissesDisponibles.Clear();
                foreach (var c in caisses) CaissesDisponibles.Add(c);
            }
            catch
            {
                // Liste indicative : un échec ne doit pas bloquer une sauvegarde.
            }
        }
        #endregion
        #region Méthodes

        /// <summary>
        /// Runs the caisse-attachment checks before delegating to the base save; any failed check
        /// shows a warning and returns without saving or refreshing.
        /// </summary>
        protected override async Task ValiderIPKableAction(string[]? unchangedProps = null)
        {
            if (Entity != null)
            {
                // Un poste qui porte sa propre caisse ne peut pas être rattaché à une
                // AUTRE caisse — les deux concepts ne cohabitent pas.
                if (Entity.PosteCaisseId is int cibleId)
                {
                    if (Entity.IsCaisse)
                    {
                        AvertirConfiguration("Un poste qui porte sa propre caisse ne peut pas être rattaché à une autre. Décochez « Contient une caisse physique », ou laissez le rattachement vide.");
                        return;
                    }
                    // The self-reference test is skipped when Id is 0, that is, for an entity that
                    // has not been stored yet.
                    if (Entity.Id != 0 && cibleId == Entity.Id)
                    {
                        AvertirConfiguration("Un poste ne peut pas être rattaché à lui-même.");
                        return;
                    }

                    // The target is reloaded from the repository rather than taken from the list,
                    // so PosteCaisseId 5 pointing at a missing poste or at one whose IsCaisse is
                    // false is rejected.
                    var cible = await _repository.GetFirstOrDefaultAsync(p => p.Id == cibleId);
                    if (cible == null || !cible.IsCaisse)
                    {
                        AvertirConfiguration("La caisse de rattachement doit être un poste qui porte une caisse physique.");
                        return;
                    }
                }

                // Inverse, sur la mise à jour seulement (poste déjà persisté) : un poste
                // qui ne porte pas de caisse ne peut pas avoir de partageurs rattachés.
                else if (!Entity.IsCaisse && Entity.Id != 0)
                {
                    // Reached only when no attachment is set: unchecking IsCaisse on poste 3 is
                    // refused while any poste still has PosteCaisseId 3.
                    bool desservi = _repository.Any(p => p.PosteCaisseId == Entity.Id);
                    if (desservi)
                    {
                        AvertirConfiguration("D'autres postes encaissent sur la caisse de ce poste. Détachez-les d'abord, ou laissez « Contient une caisse physique » coché.");
                        return;
                    }
                }
            }

            // After the base save returns, PosteContext and the attachment list are refreshed,
            // because IsCaisse or NomCaisse may have changed.
            await base.ValiderIPKableAction(unchangedProps);

            PosteContext.Refresh(_repository);
            ChargerCaissesDisponibles();
        }

        private static void AvertirConfiguration(string message)
        {
            System.Windows.MessageBox.Show(message, "Configuration de caisse", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Opens the merge dialog; its callback reads the chosen principal and duplicates, asks for
        /// confirmation, and hands off to ExecuterFusionAsync.
        /// </summary>
        private async Task FusionnerPostesAction()
        {
            // ShowDialog a besoin du thread UI → dispatch explicite
            // (les actions de commande peuvent s'exécuter hors UI).
            await Application.Current.Dispatcher.InvokeAsync(() => {
                _dialogService.ShowDialog(
                    nameof(Fusion.FusionnerPostesView),
                    new DialogParameters(),
                    result => {
                        if (result.Result != ButtonResult.OK) return;

                        // The dialog returns the principal poste's Id and name, plus the Ids of
                        // the duplicates to fold into it.
                        int principalId = result.Parameters.GetValue<int>("principalId");
                        string principalName = result.Parameters.GetValue<string>("principalName");
                        var copyIds = result.Parameters.GetValue<List<int>>("copyIds");

                        // A null or empty duplicate list ends the flow without asking for
                        // confirmation.
                        if (copyIds == null || copyIds.Count == 0) return;

                        _dialogService.ShowConfirmation(
                            $"Fusionner {copyIds.Count} poste(s) dans « {principalName} » ?\n\n" +
                            $"Les doublons seront définitivement supprimés après déplacement de " +
                            $"toutes leurs sessions de caisse — et de tout ce qu'elles portent, " +
                            $"ventes comprises — vers le poste principal, qui garde son propre " +
                            $"fond de caisse.\n\nCette action est irréversible.",
                            "Confirmer la fusion",
                            async confirm =>
                            {
                                if (confirm.Result != ButtonResult.OK) return;
                                // Only OK on the confirmation starts the merge; the count shown in
                                // the question is copyIds.Count, for example 2 for two duplicates.
                                await ExecuterFusionAsync(principalId, principalName, copyIds);
                            });
                    },
                    "MessageBoxView");
            });
        }

        /// <summary>
        /// Checks authorization, runs the merge, then refreshes the list, PosteContext and caisse
        /// choices before showing the counts returned by MergePostesAsync.
        /// </summary>
        private async Task ExecuterFusionAsync(int principalId, string principalName, List<int> copyIds)
        {
            // L'action requiert une autorisation sur « Postes / Fusionner ».
            if (!await _gate.RequireAsync("Postes", "Fusionner"))
            {
                // A refused authorization ends here without a merge and without any message from
                // this method.
                return;
            }

            try
            {
                // The current machine's poste Id, or null when PosteContext has no poste, is
                // passed along with the principal and duplicate Ids.
                var result = await _postesRepository.MergePostesAsync(
                    principalId, copyIds, PosteContext.Poste?.Id);

                // The refreshes run only on success; on an exception none of them happen and the
                // exception message is shown instead.
                RefreshCommand.Execute();
                PosteContext.Refresh(_repository);
                ChargerCaissesDisponibles();

                _dialogService.ShowSuccess(
                    $"Fusion terminée : {result.DoublonsSupprimes} poste(s) fusionné(s) dans " +
                    $"« {principalName} ».\n\n" +
                    $"• Sessions de caisse déplacées : {result.SessionsRepointees}\n" +
                    $"• Postes rattachés repointés : {result.RattachementsRepointes}",
                    "Fusion réussie");
            }
            catch (Exception ex)
            {
                _dialogService.ShowError(
                    $"La fusion a échoué : {ex.Message}\n\n" +
                    $"Aucune modification n'a été enregistrée (transaction annulée).",
                    "Échec de la fusion");
            }
        }

        /// <summary>
        /// A new poste is keyed by this machine's disk serial, so if one already exists the user is
        /// offered to edit it instead of creating a second one; answering No does nothing.
        /// </summary>
        protected async override void NouveauAction()
        {
            if (_repository.Any(p => p.NumeroSerie == Helpers.NumeroSerieDisque))
            {
                var result = System.Windows.MessageBox.Show("Ce poste existe déjà, voulez-vous le modifier?", "Avertissement", System.Windows.MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    // The existing poste is fetched by the same serial and passed to the update
                    // command.
                    var item = await _repository.GetFirstOrDefaultAsync(p => p.NumeroSerie == Helpers.NumeroSerieDisque);
                    UpdateCommand.Execute(item);
                }
            }
            else
            {
                base.NouveauAction();
            }
        }


        #endregion
        #region Commandes

        /// <summary>
        /// Static sidebar entry that opens this screen; it belongs to the type, not to one view
        /// model instance.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Postes",
            Icon1Path = "pack://application:,,,/Ressources/Icons/PostesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/PostesSidebar2.png",
            ToolTip = "Gère les postes de travail identifiés par numéro de série disque"
        };

        private static async Task AppCommandAction()
        {
            //Le contenu est modifié depuis un thread qui n'est pas le thread de l'interface des lors on lui demande de s'executer depuis le thread de l'interface
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Navigation to PostesView in TabRegion goes through the shared region manager, on
                // the UI thread.
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", nameof(PostesView));
            });
        }

        // La liste se charge à chaque ouverture de l'écran.
        public bool IsNavigationTarget(Prism.Regions.NavigationContext navigationContext) => true;
        public void OnNavigatedFrom(Prism.Regions.NavigationContext navigationContext) { }
        /// <summary>
        /// Every navigation to the screen reloads the list, and IsNavigationTarget returning true
        /// lets the existing instance be reused.
        /// </summary>
        public void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext) => RefreshCommand.Execute();
        #endregion
    }
}
