/*
 * Edits one CHIFA instance, a SortieVenteChifaSet with its LigneSortieChifaSet lines, and also
 * provides static helpers for the instances journal. The constructor sets up the client loader,
 * the commands and the handlers on the base class's save events. Before a new save, the handlers
 * copy missing products, the cash session, the date and the instance flag onto the entity. After a
 * save, they pass any pending photos to the OrdonnancierService for psychotrope detection and
 * refresh the missing-documents count. Raising Entity gives the entity to the missing-products
 * view model and reloads or clears the voice notes that feed the mobile player service.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Prism.Commands;
using Prism.Modularity;
using Prism.Regions;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;
using DalvoNo.Modules.CHIFA;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Employes;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Modules.Sorties.Instances.ProduitsManquants;
using DalvoNo.Modules.Sorties.Instances.VoiceNotes;
using DalvoNo.Modules.Sorties.Ventes;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;
using GarreDex.Core;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
namespace DalvoNo.Modules.Sorties.Instances
{
    /// <summary>
    /// The base class is built with keepEntityForModification set to true, so after a save the same
    /// entity object, now carrying its Id, stays on screen.
    /// </summary>
    [SecureResource("Instances")]
    public class InstancesViewModel : SortieEntityViewModel<SortieVenteChifaSet, LigneSortieChifaSet>, IViewModelHeader
    {
        private readonly ChifaMedicamentRepository _chifaMedicamentRepository;
        private readonly IDialogService _dialogService;
        private readonly VoiceNoteRepository _voiceNoteRepository;
        /// <summary>
        /// Consulted before every save with the resource "Instances" and the action "Create" or
        /// "Update"; a refusal cancels the save.
        /// </summary>
        private readonly ICriticalActionGate _gate;
        private readonly OrdonnancierService _ordonnancierService;
        private readonly PharmacistNotifier _pharmacistNotifier;
        private readonly TicketCaisseService _ticketCaisseService;
        /// <summary>
        /// Refreshed from the OrdonnancierService at construction, after each save, and when the
        /// psychotrope documents dialog closes.
        /// </summary>
        private int _missingDocumentsCount;
        /// <summary>
        /// Photos captured before the instance exists wait here, and only
        /// AfterValiderNouveauChifaHandler sends them on; saving an existing instance passes null
        /// instead of photos.
        /// </summary>
        public ObservableCollection<byte[]> PendingPhotosOrdonnance { get; } = [];
        public ObservableCollection<byte[]> PendingPhotosCNI { get; } = [];

        public AppCommand CaptureOrdonnanceCommand { get; }
        public AppCommand CaptureCNICommand { get; }

        public int MissingDocumentsCount
        {
            get => _missingDocumentsCount;
            // HasMissingDocuments is re-raised only when SetProperty reports a real change, so an
            // unchanged count notifies nobody.
            private set
            {
                if (SetProperty(ref _missingDocumentsCount, value))
                    RaisePropertyChanged(nameof(HasMissingDocuments));
            }
        }

        public bool HasMissingDocuments => MissingDocumentsCount > 0;

        /// <summary>
        /// An instance stays open while IsInstance is set and IsInstanceReglee is not; as an
        /// expression tree it can be used in a queryable filter.
        /// </summary>
        public static Expression<Func<SortieVenteChifaSet, bool>> InstancePredicate =
       s => s.IsInstance && !s.IsInstanceReglee;

        public AppCommand NavigateToOrdonnancierCommand { get; }
        /// <summary>
        /// A static, shared sidebar entry; its action only navigates to the journal view and does
        /// not depend on any particular view model.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new(async () => await AppCommandAction())
        {
            Caption = "Instances",
            ToolTip = "Ouvre le journal des instances CHIFA en attente d'envoi",
            Icon1Path = "pack://application:,,,/Ressources/Icons/InstancesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/InstancesSidebar2.png"
        };
        #region Appareil mobile
        private readonly VoiceNotePlayerService _playerService;
        /// <summary>
        /// One controller drives the play, stop and speed commands; it is stopped before the note
        /// list is rebuilt or a note is deleted.
        /// </summary>
        private readonly VoiceNotePlaybackController _playback = new();

        private BitmapImage? _playerQrCode;
        /// <summary>
        /// Assigned only by LoadVoiceNotesAsync, and only while still null; each change also
        /// re-raises ShowMobilePlayer.
        /// </summary>
        public BitmapImage? PlayerQrCode { get => _playerQrCode; private set { if (SetProperty(ref _playerQrCode, value)) RaisePropertyChanged(nameof(ShowMobilePlayer)); } }

        private string _playerUrl = "";
        public string PlayerUrl { get => _playerUrl; private set => SetProperty(ref _playerUrl, value); }

        /// <summary>
        /// True only when the player service has provided a QR code and at least one voice note is
        /// listed; the constructor re-raises it on every change to the note collection.
        /// </summary>
        public bool ShowMobilePlayer => PlayerQrCode != null && InstanceVoiceNotes.Count > 0;
        #endregion
        public new string IconParentCommand => "pack://application:,,,/Ressources/Icons/InstancesSidebar1.png";

        /// <summary>
        /// For example, an entity with Id 42 gives "Instance #42", while a null entity or Id 0
        /// gives "Nouvelle instance"; OnPropertyChanged re-raises it whenever Entity changes.
        /// </summary>
        public string Title => Entity?.Id > 0 ? $"Instance #{Entity.Id}" : "Nouvelle instance";

        public ICommand PrimaryCommand { get; private set; }
        public IEnumerable<ICommand> SecondaryCommands { get; private set; }

        public ProduitsManquantsViewModel ProduitsManquantsViewModel { get; private set; }

        /// <summary>
        /// Reading this starts the load through EnsureLoaded; FkLoader_PropertyChanged raises
        /// Clients again once IsLoaded changes, so bindings pick up the filled collection.
        /// </summary>
        public ObservableCollection<ForeignKeyEntity> Clients
        {
            get
            {
                fkLoader.EnsureLoaded();
                return fkLoader.Collection;
            }
        }

        public ObservableCollection<VoiceNoteListItem> InstanceVoiceNotes { get; } = [];

        public ICommand EnvoyerVersChifaCommand { get; set; }

        public AppCommand ImprimerTicketCommand { get; }

        public AppCommand OpenVoiceNoteDialogCommand { get; }


        public DelegateCommand<VoiceNoteListItem> PlayVoiceNoteCommand { get; }
        public DelegateCommand<VoiceNoteListItem> StopVoiceNoteCommand { get; }
        public DelegateCommand<VoiceNoteListItem> VitesseVoiceNoteCommand { get; }
        public DelegateCommand<VoiceNoteListItem> DeleteVoiceNoteCommand { get; }
        // Paramètre de navigation : lignes préparées en vente libre (côté caisse)
        public const string LignesVenteLibreParam = "LignesVenteLibre";

        public InstancesViewModel(
            Repository<SortieVenteChifaSet> sortieRepository,
            Repository<LigneSortieChifaSet> ligneSortieRepository,
            ProduitsManquantsViewModel produitsManquantsViewModel,
            LigneSortieChifaInstanceViewModel ligneSortieViewModel,
            IForeignKeyCacheService foreignKeyCacheService,
            ChifaMedicamentRepository chifaMedicamentRepository,
            VoiceNoteRepository voiceNoteRepository,
            VoiceNotePlayerService voiceNotePlayerService,
            OrdonnancierService ordonnancierService,
            IDialogService dialogService,
            PharmacistNotifier pharmacistNotifier,
            TicketCaisseService ticketCaisseService,
            ICriticalActionGate criticalActionGate) : base(sortieRepository, ligneSortieRepository, ligneSortieViewModel, foreignKeyCacheService, keepEntityForModification: true)
        {
            // Clients with a null or empty NSS are excluded and the rest are ordered by Nom; the
            // display text joins NSS, Rang in brackets, Nom and Prenom, for example "12345[0]A B".
            fkLoader = ForeignKeyLoaderFactory.CreateActiveFromSource<ClientSet>(
            _foreignKeyCacheService,
            p => p.NSS + "[" + p.Rang + "]" + p.Nom + " " + p.Prenom,
            iQueriable => iQueriable.OrderBy(p => p.Nom).Where(c => c.NSS != "" && c.NSS != null));

            fkLoader.PropertyChanged += FkLoader_PropertyChanged;

            _chifaMedicamentRepository = chifaMedicamentRepository;
            _voiceNoteRepository = voiceNoteRepository;
            _playerService = voiceNotePlayerService;
            _ordonnancierService = ordonnancierService;
            _dialogService = dialogService;
            _pharmacistNotifier = pharmacistNotifier;
            _ticketCaisseService = ticketCaisseService;
            _gate = criticalActionGate;
            ProduitsManquantsViewModel = produitsManquantsViewModel;
            NavigateToOrdonnancierCommand = new AppCommand(async () => await OrdonnancierViewModel.AppCommandAction())
            {
                Caption = "Ordonnancier",
                ToolTip = "Ouvre l'écran de l'ordonnancier des psychotropes"
            };
            // Not awaited, so the count arrives later through the property setter.
            LoadMissingDocumentsCountAsync();
            BeforeValiderNouveau += BeforeValiderNouveauSortieVenteHandler;
            AfterValiderNouveau += AfterValiderNouveauChifaHandler;
            // Saving an existing instance runs detection again with no new photos, then refreshes
            // the count.
            AfterValiderUpdate += async (_, _) =>
            {
                SortieVenteChifaSet entity = Entity!;
                await _ordonnancierService.DetectAndUpdateAsync(entity, null);
                LoadMissingDocumentsCountAsync();
            };
            // Enabled even before the first save, because the photos only queue in the pending
            // collections until the instance exists.
            CaptureOrdonnanceCommand = new AppCommand(() => OpenChifaCaptureDialog(TypePhotoOrdonnancier.Ordonnance, "Ordonnance"), () => true)
            {
                Caption = "Ordonnance",
                ToolTip = "Ouvre la capture photo de l'ordonnance pour cette instance"
            };
            CaptureCNICommand = new AppCommand(() => OpenChifaCaptureDialog(TypePhotoOrdonnancier.CNI, "Carte nationale d'identité"), () => true)
            {
                Caption = "CNI",
                ToolTip = "Ouvre la capture photo de la carte d'identité du patient"
            };
            EnvoyerVersChifaCommand = new AppCommand(async () => await EnvoyerVersChifaActionAsync())
            { ToolTip = "Envoie les médicaments de l'instance vers le système CHIFA" };
            // Recording needs a saved Id; ObservesProperty re-evaluates the condition whenever
            // Entity is raised, including after the first save.
            OpenVoiceNoteDialogCommand = new(OpenVoiceNoteDialog, () => Entity?.Id > 0)
            {
                Caption = "Enregistrer",
                ToolTip = "Enregistre une note vocale liée à cette instance"
            };
            OpenVoiceNoteDialogCommand.ObservesProperty(() => Entity);

            ImprimerTicketCommand = new AppCommand(async () => await ImprimerTicketAsync(), () => Entity?.Id > 0)
            {
                Caption = "Ticket",
                ToolTip = "Imprime le ticket de caisse de l'instance (bénéficiaire, motifs, produits servis)"
            };
            ImprimerTicketCommand.ObservesProperty(() => Entity);

            // Valider protège la création ET la modification d'instance par un PIN.
            var validerSansPin = ValiderCommand;
            // The base save command is kept in validerSansPin and wrapped: the gate asks for
            // "Update" when the entity has an Id and "Create" otherwise, and only a successful
            // check calls the original command.
            ValiderCommand = new AppCommand(
                () =>
                {
                    if (!_gate.RequireIdentity("Instances", Entity?.Id > 0 ? "Update" : "Create")) return;
                    validerSansPin.Execute();
                },
                () => validerSansPin.CanExecute())
            {
                Caption = "Valider",
                ToolTip = "Demande le code PIN de l'employé puis enregistre l'instance"
            };
            // Forwards the wrapped command's CanExecuteChanged, so the replacement stays enabled
            // or disabled exactly like the base command.
            validerSansPin.CanExecuteChanged += (_, _) => ValiderCommand.RaiseCanExecuteChanged();
            PrimaryCommand = ValiderCommand;
            SecondaryCommands = [ImprimerTicketCommand];
            // Confirmation de l'enregistrement de l'instance en base.
            AfterValider += (_, _) =>
                _dialogService.ShowSuccess("Instance enregistrée avec succès.", "Succès");

            // Notifie le pharmacien des produits manquants après validation.
            AfterValider += async (_, _) =>
            {
                // A notification goes out only when the saved entity carries at least one missing
                // product; a null or empty list is skipped.
                if (Entity?.ProduitsManquants?.Count > 0)
                    await _pharmacistNotifier.NotifyMissingProductsAsync(Entity, Entity.ProduitsManquants);
            };

            PlayVoiceNoteCommand = new DelegateCommand<VoiceNoteListItem>(_playback.PlayOrPause);
            StopVoiceNoteCommand = new DelegateCommand<VoiceNoteListItem>(_ => _playback.Stop());
            VitesseVoiceNoteCommand = new DelegateCommand<VoiceNoteListItem>(_playback.CyclerVitesse);
            DeleteVoiceNoteCommand = new DelegateCommand<VoiceNoteListItem>(DeleteVoiceNote);
            // ShowMobilePlayer depends on the note count, so any add, remove or clear must refresh
            // it.
            InstanceVoiceNotes.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(ShowMobilePlayer));

        }

        private void FkLoader_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsLoaded")
                RaisePropertyChanged(nameof(Clients));
        }

        private void OpenVoiceNoteDialog()
        {
            // The client name is looked up in Clients by ClientSetId and is empty if not found;
            // the close callback reloads the notes whatever button was used.
            var clientName = Clients.FirstOrDefault(c => c.Id == Entity!.ClientSetId)?.Value ?? string.Empty;
            _dialogService.ShowDialog("VoiceNoteDialogView", new DialogParameters
            {
                { "sortieVenteChifaId", Entity!.Id },
                { "clientName", clientName }
            }, _ => LoadVoiceNotesAsync(), "MessageBoxView");
        }


        /// <summary>
        /// Does nothing for a null or unsaved entity. Otherwise it fetches the notes, then on the
        /// UI dispatcher stops playback, rebuilds the list numbered from 1 in repository order and
        /// pushes the notes and the instance context to the player service.
        /// </summary>
        private async void LoadVoiceNotesAsync()
        {
            if (Entity?.Id is null or 0) return;

            var notes = await _voiceNoteRepository.GetBySortieAsync(Entity.Id);
            Application.Current.Dispatcher.Invoke(() =>
            {
                _playback.Stop();
                InstanceVoiceNotes.Clear();
                for (int index = 0; index < notes.Count; index++)
                    InstanceVoiceNotes.Add(VoiceNoteListItem.From(notes[index], index + 1));
                _playerService.UpdateNotes(InstanceVoiceNotes);
                var clientName = Clients.FirstOrDefault(c => c.Id == Entity.ClientSetId)?.Value ?? string.Empty;
                _playerService.UpdateContext(Entity.Id, clientName);
                // The QR code and URL are copied only the first time the service has a code; later
                // reloads keep the values already shown.
                if (PlayerQrCode == null && _playerService.QrCode != null)
                {
                    PlayerQrCode = _playerService.QrCode;
                    PlayerUrl = _playerService.ServerUrl ?? string.Empty;
                }
            });
        }

        /// <summary>
        /// A null item is ignored; the repository delete and the list removal happen only after the
        /// user confirms with OK, and playback is stopped first.
        /// </summary>
        private void DeleteVoiceNote(VoiceNoteListItem? item)
        {
            if (item is null) return;
            _dialogService.ShowConfirmation($"Supprimer la note vocale {item.TimeText} ({item.DurationText}) ?", "Supprimer la note vocale",
                async result =>
                {
                    if (result.Result != ButtonResult.OK) return;
                    _playback.Stop();
                    await _voiceNoteRepository.DeleteAsync(item.Id);
                    Application.Current.Dispatcher.Invoke(() =>
                        InstanceVoiceNotes.Remove(item));
                });
        }

        // Impression du ticket de caisse de l'instance (event-driven, jamais d'impression dans un get).
        private async Task ImprimerTicketAsync()
        {
            // Entity is read once into a local, so the check and the print use the same object;
            // nothing is printed for a null or unsaved entity.
            SortieVenteChifaSet? instance = Entity;
            if (instance is not { Id: > 0 })
                return;

            await _ticketCaisseService.ImprimerInstanceAsync(instance.Id);
        }

        private async Task EnvoyerVersChifaActionAsync()
        {
            ChifaContext context = new();
            ChifaCRUD chifaCRUD = new();

            // 1. Durée par défaut de chaque ligne.
            foreach (LigneSortieChifaSet medSortie in LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>())
            {
                // Every line gets the same duration value before mapping, replacing whatever was
                // entered.
                medSortie.Duree = 10;
            }

            // 2.Map les lignes du viewmodel vers des instances LotChifa en utilisant le repository,
            // puis regroupe les lots par code CNAS et prix en cumulant les quantités.
            List<LotChifa> lots = (await _chifaMedicamentRepository.GetLotsChifaFromLigneSortiesAsync(LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>()))
                .GroupBy(l => new { l.CodeCnas, l.Prix })
                .Select(g =>
                {
                    LotChifa lot = g.First();
                    lot.Qte = g.Sum(x => x.Qte);
                    lot.QteRemboursee = g.Sum(x => x.QteRemboursee);
                    return lot;
                })
                .ToList();

            // A new context and CRUD object are created on each call and nothing is kept between
            // calls.
            await chifaCRUD.EnvoyerMedicamentsVersChifaAction(context, lots);
        }

        /// <summary>
        /// Runs only before creating a new instance; PrincipalViewModel.SessionCaisse must be
        /// non-null, and the date is the local time at save.
        /// </summary>
        private void BeforeValiderNouveauSortieVenteHandler(object? sender, EventArgs e)
        {
            // Reporte the products manquants to the entity before validation
            if (EntityViewModelState == EntityViewModelState.New && ProduitsManquantsViewModel.ProjectedEntities.Count > 0)
            {
                SortieVenteChifaSet entity = Entity!;
                List<ProduitsManquantsSet> produitManquants = [];
                produitManquants.AddRange(ProduitsManquantsViewModel.ProjectedEntities.Select(p => p as ProduitsManquantsSet)!);
                entity.ProduitsManquants = produitManquants;
            }

            // Assigner la session de caisse à l'instance
            Entity!.SessionSetId = PrincipalViewModel.SessionCaisse!.Id;

            // Assigner la date de création
            Entity.Date = DateTime.Now;

            Entity.IsInstance = true;
        }

        private async void AfterValiderNouveauChifaHandler(object? sender, EventArgs e)
        {
            // The saved instance stays on screen with its new Id (set on the same object): its title,
            // voice notes and the Ticket / voice-note buttons (which observe Entity) are refreshed.
            RaisePropertyChanged(nameof(Entity));

            // On construit la liste des photos en attente avec leur type
            List<(TypePhotoOrdonnancier Type, byte[] Bytes)> pendingPhotos =
            [
                .. PendingPhotosOrdonnance.Select(b => (TypePhotoOrdonnancier.Ordonnance, b)),
                .. PendingPhotosCNI.Select(b => (TypePhotoOrdonnancier.CNI, b))
            ];
            SortieVenteChifaSet entity = Entity!;

            // On vide les listes de photos en attente avant de détecter et sauvegarder les photos ordonnancier et CNI
            PendingPhotosOrdonnance.Clear();
            PendingPhotosCNI.Clear();

            PsychotropeDetectionResult result = await _ordonnancierService.DetectAndUpdateAsync(entity, pendingPhotos);
            // Actualise le compteur des documents manquants
            LoadMissingDocumentsCountAsync();
            // The documents dialog opens only when detection found a psychotrope.
            if (result.HasPsychotrope)
                ShowPsychotropeDocumentsDialog(result.SortieId, result.Lignes);
        }

        /// <summary>
        /// Passes the sortie Id and the affected lines to the dialog; whatever the result, closing
        /// it refreshes the missing-documents count.
        /// </summary>
        private void ShowPsychotropeDocumentsDialog(
            int sortieId,
            List<PsychotropeLigneInfo> lignes)
        {
            _dialogService.ShowDialog(
                "PsychotropeDocumentsDialogView",
                new DialogParameters
                {
                    { "sortieId", sortieId },
                    { "lignes", lignes }
                },
                _ =>
                {
                    // Called after the dialog closes — refresh the count
                    LoadMissingDocumentsCountAsync();
                },
                "MessageBoxView");
        }

        /// <summary>
        /// Every caller starts this without awaiting it, so the count is updated whenever the
        /// service answers.
        /// </summary>
        private async Task LoadMissingDocumentsCountAsync() => MissingDocumentsCount = await _ordonnancierService.GetMissingDocumentsCountAsync();

        // Process commun Ordonnance / CNI
        private void OpenChifaCaptureDialog(TypePhotoOrdonnancier type, string title)
        {
            _dialogService.ShowDialog(
                "OrdonnancierCaptureDialogView",
                new DialogParameters
                {
                    { "type", type },
                    { "title", title }
                },
                result =>
                {
                    if (result.Result != ButtonResult.OK) return;

                    var photos = result.Parameters.GetValue<List<byte[]>>("images");
                    if (photos == null) return;

                    // On ajoute dans la bonne collection selon le type
                    var collection = type == TypePhotoOrdonnancier.Ordonnance
                        ? PendingPhotosOrdonnance
                        : PendingPhotosCNI;

                    foreach (var photo in photos)
                        collection.Add(photo);
                },
                "MessageBoxView");
        }

        /// <summary>
        /// The base totals are computed first; then the header aggregates are recalculated from a
        /// snapshot of the current projected lines, and this step is skipped when there is no
        /// entity.
        /// </summary>
        protected override void TotalsUpdateRequestedHandler(object? sender, EventArgs e)
        {
            base.TotalsUpdateRequestedHandler(sender, e);

            // Instance CHIFA : mirror les agregats sur les entetes d'instance.
            SortieVenteChifaSet? enteteChifa = Entity;
            if (enteteChifa == null)
                return;

            List<LigneSortieChifaSet> sortieVenteSets = [];
            sortieVenteSets.AddRange(LigneSortieViewModel.ProjectedEntities.OfType<LigneSortieChifaSet>());
            enteteChifa.RecalculerAggregatsLignes(sortieVenteSets);
        }
        #region EntityViewModel Overrides
        /// <summary>
        /// The rate is applied only when the line view model is the CHIFA instance kind, and only
        /// on a ClientSetId change.
        /// </summary>
        public override async Task EntityPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            await base.EntityPropertyChangedHandler(sender, e);

            if (e.PropertyName == nameof(SortieVenteChifaSet.ClientSetId))
            {
                // Client choisi tardivement : les lignes deja saisies doivent
                // prendre le taux de l'assure (sans ecraser un choix manuel).
                if (LigneSortieViewModel is LigneSortieChifaInstanceViewModel ligneChifa)
                    ligneChifa.AppliquerTauxBeneficiaire();
            }
        }
        protected override void OnPropertyChanged(PropertyChangedEventArgs args)
        {       // Invoke the base class implementation first to ensure that framework-standard events(like INotifyPropertyChanged)
                // are raised correctly before running any custom handling logic.
                base.OnPropertyChanged(args);

            // Every Entity change gives the entity to the missing-products view model; a saved
            // entity reloads its notes, while a new or null one stops playback and empties both
            // the list and the player service's notes.
            if (args.PropertyName == nameof(Entity))
            {
                RaisePropertyChanged(nameof(Title));
                ProduitsManquantsViewModel.SortieVente = Entity;
                if (Entity?.Id > 0)
                {
                    LoadVoiceNotesAsync();
                }
                else
                {
                    _playback.Stop();
                    InstanceVoiceNotes.Clear();
                    _playerService.UpdateNotes(Array.Empty<VoiceNoteListItem>());
                }
            }
        }

        /// <summary>
        /// If there is no cash session, the tab closes and no further navigation handling takes
        /// place.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (!EnsureSessionOrCloseTab()) return;

            base.OnNavigatedTo(navigationContext);

            // An "Id" parameter opens an existing instance; after the base handling, the
            // missing-products view and the voice notes are bound to it.
            if (navigationContext != null && navigationContext.Parameters.TryGetValue("Id", out int id))
            {
                ProduitsManquantsViewModel.SortieVente = Entity;
                LoadVoiceNotesAsync();
            }
            else //nouveau command
            {
                // Without an Id, a new instance is started, and any lines prepared in vente libre
                // are added unchanged after it.
                NouveauCommand.Execute();

                if (navigationContext != null && navigationContext.Parameters
                        .TryGetValue(LignesVenteLibreParam, out List<LigneSortieChifaSet>? lignesVl)
                    && lignesVl?.Count > 0)
                {
                    // Vente libre : lignes préparées par le caissier, reprises telles quelles.
                    foreach (LigneSortieChifaSet vl in lignesVl)
                        LigneSortieViewModel.ProjectedEntities.Add(vl);
                }
            }
        }
        #endregion

        /// <summary>Libellé de groupe : une instance qui n'est pas de la journée est périodique.</summary>
        internal static bool IsInstancePeriodic(object value) => value is false;

        /// <summary>Tri du journal : les plus urgentes d'abord, puis les plus anciennes.</summary>
        internal static void AppliquerTri(SortDescriptionCollection tri)
        {
            tri.Add(new SortDescription(nameof(SortieInstanceJournalEntity.Urgence), ListSortDirection.Descending));
            tri.Add(new SortDescription(nameof(SortieInstanceJournalEntity.DateSaisie), ListSortDirection.Ascending));
        }

        /// <summary>Le journal dit le statut de l'instance choisie (état puis signature prévue).</summary>
        internal static void BrancherNarrationStatutInstance(InstancesJournalViewModel journal)
            => journal.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(InstancesJournalViewModel.SelectedItem))
                    journal.NarrationStatut = journal.SelectedItem is SortieInstanceJournalEntity i
                        ? string.Join(" · ", new[] { i.Status, i.SignTag }.Where(t => !string.IsNullOrEmpty(t)))
                        : null;
            };

        /// <summary>
        /// Navigation goes through the UI dispatcher into the "TabRegion" region, so the command
        /// can be started from any thread.
        /// </summary>
        private static async Task AppCommandAction() => 
        await Application.Current.Dispatcher.InvokeAsync(() =>
            PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "InstancesJournalView"));
    }
}
