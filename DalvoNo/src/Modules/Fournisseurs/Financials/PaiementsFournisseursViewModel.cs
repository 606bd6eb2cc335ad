/*
 * Drives the supplier payments screen: a paged grid of payments filtered by the search panel, an
 * editor for the current payment, and receipt photos. LoadPagePKables reads a count, one page and
 * a running total through the repository with the same predicate, then fills ProjectedEntities and
 * JournalTotaux on the UI thread. Newly captured photos wait in PendingPhotos and are written to
 * the database only after a save raises AfterValider. Photos already stored are loaded into
 * DisplayedEntityPhotos when Entity or DisplayedEntity changes. Supplier and account lists for the
 * comboboxes load lazily on first read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Prism.Commands;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.ForeignKeys;
using DalvoNo.Core.Searching;
using DalvoNo.Models;
using DalvoNo.Ressources.UserControls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Fournisseurs.Financials
{
    /// <summary>
    /// Besides the base entity editing, it supplies the screen header through Title and
    /// IconParentCommand, and the totals strip through JournalTotaux.
    /// </summary>
    public class PaiementsFournisseursViewModel
        : EntityViewModel<PaiementFournisseurSet>, IViewModelHeader, IJournalTotaux
    {
        // ──────────────────────────────────────────────────────────────────────
        // Totaux en temps réel
        // ──────────────────────────────────────────────────────────────────────

        public ObservableCollection<JournalTotal> JournalTotaux { get; }

        /// <summary>
        /// Asks JournalTotauxCalculateur for one labelled sum, "Total réglé" over Montant, using
        /// the same predicate as the grid's count and no page arguments.
        /// </summary>
        private async Task RafraichirTotauxAsync(
            Expression<Func<PaiementFournisseurSet, bool>> predicate)
        {
            var totaux = await JournalTotauxCalculateur.SommesAsync<PaiementFournisseurSet>(
                _dbFactory,
                predicate,
                ("Total réglé", p => p.Montant)
            );

            // The collection is bound in the UI, so it is replaced on the dispatcher thread;
            // clearing first leaves exactly the entries of the latest calculation.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                JournalTotaux.Clear();
                foreach (var t in totaux) JournalTotaux.Add(t);
            });
        }

        private readonly PaiementsFournisseursRepository _paiementsRepo;
        private readonly IDialogService _dialogService;
        private readonly PaiementFournisseurPhotoRepository _photoRepository;
        private readonly Func<AppDbContext> _dbFactory;
        private readonly CollectionLazyLoader<
            ObservableCollection<ForeignKeyEntity<Guid>>,
            ForeignKeyEntity<Guid>>
            _fournisseursLoader;

        private readonly CollectionLazyLoader<
            ObservableCollection<ForeignKeyEntity>,
            ForeignKeyEntity>
            _compteLoader;
        /// <summary>
        /// Set when LoadPagePKables is called while a load is still running; the finally block of
        /// the running load consumes it and resets it to false.
        /// </summary>
        private bool _reloadRequested;

        /// <summary>
        /// Makes sure the supplier chosen on the edited payment appears in the combobox list even
        /// when the lazy-loaded list lacks it, by fetching that single lookup item and inserting it
        /// at index 0.
        /// </summary>
        private async void EnsureSelectedFournisseurPresent()
        {
            // Before the list has loaded there is nothing to patch; OnLoaderIsLoadedChanged calls
            // this again once IsLoaded changes.
            if (!_fournisseursLoader.IsLoaded) return;

            var selectedId = Entity?.FournisseurId ?? Guid.Empty;
            // Guid.Empty means no supplier is set on the payment, or no payment is being edited.
            if (selectedId == Guid.Empty) return;

            var collection = _fournisseursLoader.Collection;

            // Déjà présent → rien à faire
            if (collection.Any(f => f.Id == selectedId)) return;

            // Inactif / hors cache → lookup ciblé + insertion en tête
            var item = await _foreignKeyCacheService
                .GetLookupItemAsync<FournisseurSet, Guid>(p => p.Nom, selectedId);

            // A supplier id with no lookup item leaves the list unchanged.
            if (item is null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Checked again on the UI thread because the await above lets another call insert
                // the same supplier in the meantime, which would otherwise add a duplicate entry.
                if (collection.All(f => f.Id != selectedId))
                    collection.Insert(0, item);   // atterrit en haut du combobox
            });
        }

        /// <summary>
        /// Reading the property starts the lazy load, so the returned collection may still be
        /// empty; OnLoaderIsLoadedChanged re-raises this property once IsLoaded changes.
        /// </summary>
        public IEnumerable<ForeignKeyEntity<Guid>> Fournisseurs
        {
            get
            {
                _fournisseursLoader.EnsureLoaded();
                return _fournisseursLoader.Collection;
            }
        }

        /// <summary>
        /// Every ModePaiement value, in the order Enum.GetValues returns them (ascending underlying
        /// value), for the payment mode selector.
        /// </summary>
        public ModePaiement[] ModesPaiement { get; } = Enum.GetValues<ModePaiement>();

        /// <summary>
        /// Accounts sorted by Designation, loaded on first read; the account loader's
        /// PropertyChanged re-raises this property.
        /// </summary>
        public IEnumerable<ForeignKeyEntity> PaiementSources
        {
            get
            {
                _compteLoader.EnsureLoaded();
                return _compteLoader.Collection;
            }
        }

        /// <summary>
        /// Gives the base editor Id as the key and a search panel built on the fixed criteria
        /// factory. It then sets up the two lazy lookup loaders and subscribes the handlers that
        /// keep photos, flags and the grid row in step with edits and saves.
        /// </summary>
        public PaiementsFournisseursViewModel(
            PaiementsFournisseursRepository paiementsRepo,
            IForeignKeyCacheService foreignKeyCacheService,
            IDialogService dialogService,
            PaiementFournisseurPhotoRepository photoRepository,
            Func<AppDbContext> dbFactory)
            : base(paiementsRepo, p => p.Id, foreignKeyCacheService: foreignKeyCacheService,
                searchViewModel: new SearchViewModel<PaiementFournisseurSet>(dbFactory, new PaiementFournisseurSetFixedCriterionDefinitionFactory()))
        {
            _paiementsRepo = paiementsRepo;
            _dialogService = dialogService;
            _photoRepository = photoRepository;
            _dbFactory = dbFactory;
            JournalTotaux = [];
            // Actualiser sans recherche : tous les paiements (le repository filtre par un prédicat).
            RefreshPredicate = p => true;

            // The supplier list, sorted by name, is loaded on first read.
            _fournisseursLoader = new CollectionLazyLoader<
                    ObservableCollection<ForeignKeyEntity<Guid>>,
                    ForeignKeyEntity<Guid>>([], async () =>
                        await _foreignKeyCacheService.GetLookupListAsync<FournisseurSet, Guid>(p => p.Nom, iQueriable => iQueriable.OrderBy(p => p.Nom)));

            // Only this handler checks for IsLoaded: it refreshes the Fournisseurs binding and
            // patches in the selected supplier.
            _fournisseursLoader.PropertyChanged += OnLoaderIsLoadedChanged;

            _compteLoader = new CollectionLazyLoader<
                    ObservableCollection<ForeignKeyEntity>,
                    ForeignKeyEntity>([], async () =>
                        await _foreignKeyCacheService.GetLookupListAsync<CompteSet>(p => p.Designation, iQueriable => iQueriable.OrderBy(p => p.Designation)));
            // Any property change of the account loader re-raises PaiementSources, not only
            // IsLoaded.
            _compteLoader.PropertyChanged += (_, __) =>
    RaisePropertyChanged(nameof(PaiementSources));

            // These keep HasPendingPhotos and HasDisplayedEntityPhotos in step with their
            // collections for the bindings.
            PendingPhotos.CollectionChanged += OnPendingPhotosChanged;
            DisplayedEntityPhotos.CollectionChanged += OnDisplayedEntityPhotosChanged;
            PropertyChanged += OnEntityPropertyChanged;
            // Both run after a save, invoked in subscription order: OnSaved starts storing pending
            // photos, then OnPaySaved starts reloading the saved row for the grid.
            AfterValider += OnSaved;
            AfterValider += OnPaySaved;
        }

        /// <summary>
        /// The header icon is taken from the parent supplier financials command.
        /// </summary>
        public string IconParentCommand => FournisseurFinancialsViewModel.AppCommand.Icon1Path;
        public string Title => "Paiements fournisseurs";

        public ICommand PrimaryCommand { get; }
        public IEnumerable<ICommand> SecondaryCommands { get; }

        // ──────────────────────────────────────────────────────────────────────
        // Photos en attente (ajoutées via capture, pas encore sauvegardées)
        // ──────────────────────────────────────────────────────────────────────

        public ObservableCollection<byte[]> PendingPhotos { get; } = [];

        /// <summary>
        /// Raised by OnPendingPhotosChanged on every add, remove or clear.
        /// </summary>
        public bool HasPendingPhotos => PendingPhotos.Count > 0;

        // ──────────────────────────────────────────────────────────────────────
        // Photos de l'entité affichée (paiement  sélectionné, sauvegardées en DB)
        // ──────────────────────────────────────────────────────────────────────

        public ObservableCollection<PaiementFournisseurPhotoItem> DisplayedEntityPhotos { get; } = [];
        public bool HasDisplayedEntityPhotos => DisplayedEntityPhotos.Count > 0;

        // ──────────────────────────────────────────────────────────────────────
        // Commandes
        // ──────────────────────────────────────────────────────────────────────

        public AppCommand OpenCaptureDialogCommand => new(() =>
        {
            // Only an OK result carrying an "images" list adds photos, and these go to
            // PendingPhotos only; they reach the database after the next save through OnSaved.
            _dialogService.ShowDialog(
                "PaiementFournisseurCaptureDialogView",
                new DialogParameters(),
                r =>
                {
                    if (r.Result == ButtonResult.OK
                        && r.Parameters.ContainsKey("images"))
                    {
                        var newImages = r.Parameters.GetValue<List<byte[]>>("images");
                        foreach (var img in newImages)
                            PendingPhotos.Add(img);
                    }
                },
                "MessageBoxView");
        });

        public DelegateCommand<byte[]> RemovePendingPhotoCommand => new(image =>
        {
            if (image is null) return;
            // Remove compares byte arrays by reference, so only the exact array instance bound in
            // the list is removed, not an identical copy.
            PendingPhotos.Remove(image);
        });

        public DelegateCommand<byte[]> ZoomPhotoCommand => new(image =>
        {
            if (image is null) return;
            _dialogService.ShowDialog(
                "ZoomImageView",
                new DialogParameters { { "Image", image } },
                r => { },
                "MessageBoxView");
        });

        public DelegateCommand<byte[]> SavePhotoCommand => new(image =>
        {
            if (image is null) return;
            // The suggested name is the local time formatted yyyyMMdd_HHmmss with a .jpg
            // extension; the bytes are written as they are, whichever filter or extension the user
            // picks.
            var dialog = new SaveFileDialog
            {
                Filter = "Image JPEG|*.jpg|Image PNG|*.png",
                FileName = $"Paiement_{DateTime.Now:yyyyMMdd_HHmmss}.jpg"
            };
            if (dialog.ShowDialog() == true)
            {
                // A write failure is reported in a message box instead of propagating out of the
                // command.
                try { File.WriteAllBytes(dialog.FileName, image); }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        });

        public DelegateCommand<PaiementFournisseurPhotoItem> ZoomDisplayedPhotoCommand => new(item =>
        {
            if (item?.Bytes is null) return;
            _dialogService.ShowDialog(
                "ZoomImageView",
                new DialogParameters { { "Image", item.Bytes } },
                r => { },
                "MessageBoxView");
        });

        /// <summary>
        /// Same flow as SavePhotoCommand, but for a stored photo, using its Bytes.
        /// </summary>
        public DelegateCommand<PaiementFournisseurPhotoItem> SaveDisplayedPhotoCommand => new(item =>
        {
            if (item?.Bytes is null) return;
            var dialog = new SaveFileDialog
            {
                Filter = "Image JPEG|*.jpg|Image PNG|*.png",
                FileName = $"Paiement_{DateTime.Now:yyyyMMdd_HHmmss}.jpg"
            };
            if (dialog.ShowDialog() == true)
            {
                try { File.WriteAllBytes(dialog.FileName, item.Bytes); }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
            }
        });

        public DelegateCommand<PaiementFournisseurPhotoItem> DeleteDisplayedPhotoCommand
            => new(item =>
            {
                if (item is null) return;
                // Deletion asks for confirmation first; any result other than OK leaves the photo
                // in place.
                _dialogService.ShowDialog(
                    "SimpleMessageBoxView",
                    new DialogParameters
                    {
                        { "message", "Supprimer ce justificatif définitivement ?" },
                        { "showCancel", true },
                        { "title", "Supprimer" }
                    },
                    r =>
                    {
                        if (r.Result != ButtonResult.OK) return;
                        DisplayedEntityPhotos.Remove(item);
                        // The item leaves the displayed list at once, while the database delete
                        // runs without being awaited.
                        _ = _photoRepository.DeletePhotoAsync(item.Id);
                    },
                    "MessageBoxView");
            });

        // ──────────────────────────────────────────────────────────────────────
        // Persistance des photos en attente (appelée depuis SaveAsync du parent)
        // ──────────────────────────────────────────────────────────────────────

        private async Task PersistPhotosAsync(int paiementId, List<byte[]> photos)
        {
            // Stores the given photos under the payment id, then empties PendingPhotos on the UI
            // thread; OnSaved is the only caller, and it passes a snapshot.
            await _photoRepository.SavePhotosAsync(paiementId, photos);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PendingPhotos.Clear();
                // Les nouvelles photos seront visibles après rechargement de l'entité
            });
        }

        private async Task LoadEntityPhotosAsync()
        {
            // Entity is the payment being edited; 0 stands for no entity or one not yet saved.
            var entityId = Entity?.Id ?? 0;
            await Application.Current.Dispatcher.InvokeAsync(() =>
                DisplayedEntityPhotos.Clear());

            // A new or absent payment has no stored photos, so the list falls back to the photos
            // of DisplayedEntity, which clears the list again before loading.
            if (entityId <= 0)
            {
                _ = LoadDisplayedEntityPhotosAsync();
                return;
            }   

            // Photos are fetched off the UI thread and added to the bound collection on it.
            var photos = await _photoRepository.GetPhotosByPaiementAsync(entityId);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                foreach (var photo in photos)
                    DisplayedEntityPhotos.Add(photo);
            });
        }
        private async Task LoadDisplayedEntityPhotosAsync()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
                DisplayedEntityPhotos.Clear());

            // Nothing is loaded when DisplayedEntity is not a payment or has no positive Id; the
            // list stays empty after the clear above.
            if (DisplayedEntity is not PaiementFournisseurSet paiement || paiement.Id <= 0)
                return;

            var photos = await _photoRepository.GetPhotosByPaiementAsync(paiement.Id);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                foreach (var photo in photos)
                    DisplayedEntityPhotos.Add(photo);
            });
        }

        // ──────────────────────────────────────────────────────────────────────
        // Chargement de la grille
        // ──────────────────────────────────────────────────────────────────────

        protected override async Task LoadPagePKables<TResult>(
            Expression<Func<PaiementFournisseurSet, TResult>> selector,
            int pageIndex,
            Expression<Func<PaiementFournisseurSet, bool>> predicate,
            List<object> parameters,
            string searchOrderby,
            params string[] includs)
        {
            // A request made while a load runs is remembered and replayed once that load ends, so
            // overlapping searches cannot interleave their rows into the grid.
            if (IsLoading) { _reloadRequested = true; return; }
            // IsLoading is set before any await, so a call arriving during the loads below takes
            // the early-return path.
            IsLoading = true;
            ProjectedEntities?.Clear();

            try
            {
                // Count, page and totals all use the same predicate, so PageCount, rows and totals
                // describe the same set of payments.
                var totalCount = await _paiementsRepo.GetCountAsync(predicate);
                // Ceiling division: 45 matching rows with PageSize 20 gives (45 + 19) / 20 = 3
                // pages.
                PageCount = (totalCount + PageSize - 1) / (PageSize == 0 ? 1 : PageSize);

                // PageSize sets the page length, and the repository applies the newest-first order
                // and loads the navigation properties.
                var items = await _paiementsRepo.GetPageAsync(predicate, pageIndex, PageSize);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    foreach (var paiement in items)
                        ProjectedEntities?.Add(paiement);
                });


                // Totals are refreshed after the rows are shown, and an error here goes to the
                // same message box as a loading error.
                await RafraichirTotauxAsync(predicate);

            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            finally
            {
                // Runs after success or failure, so a failing load does not leave IsLoading set.
                IsLoading = false;
                // The replay reads the latest Predicate and PageIndex, which the dropped request set.
                if (_reloadRequested) { _reloadRequested = false; PageIndex = PageIndex; }
            }
        }

        private void OnSelectedPaiementChanged(PaiementFournisseurSet? paiement)
        {
            if (paiement is not null)
                DisplayedEntity = paiement;
        }

        // ──────────────────────────────────────────────────────────────────────

        private void OnLoaderIsLoadedChanged(object? s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_fournisseursLoader.IsLoaded))
            {
                RaisePropertyChanged(nameof(Fournisseurs));
                EnsureSelectedFournisseurPresent();
            }
        }

        private void OnPaiementSourcesLoaderIsLoadedChanged(object? s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(_compteLoader.IsLoaded))
                RaisePropertyChanged(nameof(PaiementSources));
        }

        private void OnPendingPhotosChanged(object? a, System.Collections.Specialized.NotifyCollectionChangedEventArgs __)
            => RaisePropertyChanged(nameof(HasPendingPhotos));

        private void OnDisplayedEntityPhotosChanged(object? a, System.Collections.Specialized.NotifyCollectionChangedEventArgs __)
            => RaisePropertyChanged(nameof(HasDisplayedEntityPhotos));

        private async void OnPaySaved(object? sender, EventArgs a)
        {
            // Replaces the saved payment's grid row with a fresh read that includes Fournisseur,
            // Compte and EmployeSet; a sender that is not a payment is ignored.
            if (sender is not PaiementFournisseurSet updated) return;

            // Un paiement a été sauvegardé on recharge sa ligne affichée
            // avec le Compte et le Fournisseur cohérents avec la DB


            // On cherche l'item correspondant dans ProjectedEntities et on le remplace
            var refreshed = (await _paiementsRepo.GetPageAsync(
                p => p.Id == updated.Id, 0, 1)).FirstOrDefault();

            // A payment no longer found in the database leaves the grid unchanged.
            if (refreshed is null) return;

            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                for (int i = 0; i < ProjectedEntities.Count; i++)
                {
                    // Only the first row with the same Id is replaced; a payment not on the
                    // current page is not added.
                    if (ProjectedEntities[i] is PaiementFournisseurSet p && p.Id == updated.Id)
                    {
                        ProjectedEntities[i] = refreshed;
                        break;
                    }
                }
            });
        }

        /// <summary>The payment's mode or date changed: a cash payment's cashing date follows.</summary>
        public override async Task EntityPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            // Base handling runs first; then only changes to ModePaiement or DatePaiement on the
            // edited Entity trigger the cash date rule.
            await base.EntityPropertyChangedHandler(sender, e);
            if (ReferenceEquals(sender, Entity)
                && e.PropertyName is nameof(PaiementFournisseurSet.ModePaiement) or nameof(PaiementFournisseurSet.DatePaiement))
                OnModePaiementChanged(sender, e);
        }

        private void OnModePaiementChanged(object? s, EventArgs e)
        {
            // For a cash payment the cashing date copies the payment date, and changing
            // DatePaiement later copies it again; other modes keep their DateEncaissement.
            if (Entity.ModePaiement == ModePaiement.Cash) Entity.DateEncaissement =Entity.DatePaiement;

        }

        private void OnSaved(object? s, EventArgs e)
        {
            // Pending photos are stored only when the saved Entity has a positive Id and at least
            // one photo is pending.
            var paiementId = Entity?.Id ?? 0;
            // A snapshot is passed so the list being saved does not change while
            // PersistPhotosAsync runs and later clears PendingPhotos.
            var pendingCopy = Enumerable.ToList(PendingPhotos);
            if (paiementId > 0 && pendingCopy.Count > 0)
                _ = PersistPhotosAsync(paiementId, pendingCopy);
        }
        private void OnEntityPropertyChanged(object? s, PropertyChangedEventArgs e)
        {
            // A change to DisplayedEntity or to Entity reloads the photo list; an Entity change
            // also makes sure its supplier appears in the combobox.
            if (e.PropertyName == nameof(DisplayedEntity))
                _ = LoadDisplayedEntityPhotosAsync();
            else if (e.PropertyName == nameof(Entity))
            {
                _ = LoadEntityPhotosAsync();
                EnsureSelectedFournisseurPresent();
            }
        }
    }
}
