/*
 * Shows the register of sales that contain psychotropic products. Staff can attach prescription
 * and identity-card photos to a sale, cancel an entry, set the next register number, create or
 * attach a client from a scanned identity card, and export the register as CSV or as a printed
 * table. The base entity view model loads pages of SortieVenteSetBase rows that match
 * ContainsPsychotrope, projects them into OrdonnancierVenteEntity rows, and then each page is
 * enriched with its lines and photo counts. Selecting an entry sets SelectedEntry, which the
 * photo, cancel and client commands all read, and loads its photos into two collections split by
 * type. After a photo change is saved, the photos are reloaded, the sale's HasPiecesJustificatives
 * flag is brought in line with them, and the row is rebuilt through RefreshEntityCommand.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Searching;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Infrastructure.Media;
using DalvoNo.Models;
using DalvoNo.Modules.Clients;
using DalvoNo.Modules.Core.MessageBoxViews;
using DalvoNo.Modules.Core.Printing;
using DalvoNo.Modules.Core.Services;
using DalvoNo.Modules.Sorties.Ventes.Ordonnancier.Services;
using static DalvoNo.Modules.Principal.PrincipalViewModel;

namespace DalvoNo.Modules.Sorties.Ventes.Ordonnancier
{
    /// <summary>
    /// Each row of this view model is an OrdonnancierVenteEntity projected from one sale, and the
    /// commands built below all act on the sale behind SelectedEntry.
    /// </summary>
    [SecureResource("Ordonnancier")]
    public class OrdonnancierViewModel : EntityViewModel<SortieVenteSetBase>, IViewModelHeader
    {
        private readonly OrdonnancierService _ordonnancierService;
        private readonly OrdonnancierPhotoRepository _photoRepository;
        private readonly IDialogService _dialogService;
        private readonly Repository<ClientSet> _clientRepository;
        /// <summary>
        /// The entry whose photos fill EntryPhotosOrdonnance and EntryPhotosCNI; the capture,
        /// cancel and client-creation commands read it when they run.
        /// </summary>
        private OrdonnancierVenteEntity? _selectedEntry;
        /// <summary>
        /// True from the moment a photo load starts until the dispatcher has filled both photo
        /// collections.
        /// </summary>
        private bool _isLoadingPhotos;

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/OrdonnancierSidebar2.png";

        public string Title => "Ordonnancier";

        public ICommand? PrimaryCommand { get; set; }

        public IEnumerable<ICommand>? SecondaryCommands { get; set; }

        /// <summary>
        /// The entry point shown in the sidebar; running it opens the register view in the tab
        /// region.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(async () => await AppCommandAction())
        {
            Caption = "Ordonnancier",
            ToolTip = "Ouvre le registre des ventes de psychotropes",
            Icon1Path = "pack://application:,,,/Ressources/Icons/OrdonnancierSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/OrdonnancierSidebar2.png"
        };

        public OrdonnancierVenteEntity? SelectedEntry
        {
            get => _selectedEntry;
            private set
            {
                // HasSelectedEntry is computed from this field, so it is raised only when
                // SetProperty reports a real change.
                if (SetProperty(ref _selectedEntry, value))
                    RaisePropertyChanged(nameof(HasSelectedEntry));
            }
        }

        public bool HasSelectedEntry => SelectedEntry != null;

        public ObservableCollection<OrdonnancierPhotoItem> EntryPhotosOrdonnance { get; }

        public ObservableCollection<OrdonnancierPhotoItem> EntryPhotosCNI { get; }

        /// <summary>
        /// This and HasPhotosCNI are computed from the collections, so the constructor raises them
        /// on every CollectionChanged.
        /// </summary>
        public bool HasPhotosOrdonnance => EntryPhotosOrdonnance.Count > 0;

        public bool HasPhotosCNI => EntryPhotosCNI.Count > 0;

        public bool IsLoadingPhotos
        {
            get => _isLoadingPhotos;
            private set => SetProperty(ref _isLoadingPhotos, value);
        }

        private int _prochainNumeroOrdre;
        public int ProchainNumeroOrdre
        {
            get => _prochainNumeroOrdre;
            set
            {
                // ConfigurerNumeroOrdreCommand can run only when the value is at least 1, so each
                // accepted change re-evaluates it; the null-conditional covers the case where the
                // command has not been assigned yet.
                if (SetProperty(ref _prochainNumeroOrdre, value))
                    ConfigurerNumeroOrdreCommand?.RaiseCanExecuteChanged();
            }
        }

        public AppCommand AnnulerEntreeCommand { get; }
        public AppCommand ExportPdfCommand { get; }
        public AppCommand ExportExcelCommand { get; }
        public AppCommand ConfigurerNumeroOrdreCommand { get; }
        public AppCommand CaptureOrdonnanceCommand { get; }
        public AppCommand CaptureCNICommand { get; }
        public AppCommand CreerClientFromCniCommand { get; }

        /// <summary>
        /// Exact patterns for identity-card dates, tried in order with the invariant culture:
        /// "05/03/2020" matches the first, "5/3/2020" the second, and "2020-03-05" matches none.
        /// </summary>
        private static readonly string[] CniDateFormats =
        [
            "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd.MM.yyyy"
        ];

        public DelegateCommand<OrdonnancierPhotoItem> ZoomPhotoCommand { get; }
        public DelegateCommand<OrdonnancierPhotoItem> SavePhotoCommand { get; }
        public DelegateCommand<OrdonnancierPhotoItem> DeletePhotoCommand { get; }
        public DelegateCommand<OrdonnancierVenteEntity> PiecesJustificativesCommand { get; }
        public DelegateCommand<OrdonnancierVenteEntity> UploadOrdonnanceCommand { get; }
        public DelegateCommand<OrdonnancierVenteEntity> UploadCNICommand { get; }

        /// <summary>
        /// Navigation goes through the dispatcher so the region change runs on the UI thread,
        /// whatever thread invoked the command.
        /// </summary>
        internal static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                RegionManager.RequestNavigate("TabRegion", "OrdonnancierView");
            });
        }

        public OrdonnancierViewModel(
            OrdonnancierService ordonnancierService,
            OrdonnancierPhotoRepository photoRepository,
            IDialogService dialogService,
            Repository<ClientSet> clientRepository,
            Repository<SortieVenteSetBase> repository) : base(repository, s => s.Id,
                searchViewModel: new SearchViewModel<SortieVenteSetBase>(repository.DbContextFactory, new OrdonnancierFixedCriterionDefinitionsFactory()))
        {
            // Only sales flagged ContainsPsychotrope belong to the register, and this same
            // predicate is reused for searches.
            RefreshPredicate = s => s.ContainsPsychotrope;
            // Une recherche reste dans le registre : ses ventes de psychotropes seules.
            SearchViewModel.InjectedAndPredicate = RefreshPredicate;
            // La réinitialisation de la recherche l'efface : il est remis pour la recherche suivante.
            SearchViewModel.LinqPredicateGenerated += (_, _) => SearchViewModel.InjectedAndPredicate ??= RefreshPredicate;
            // RefreshCommand pins CurrentProjector as the page's projector, so the register's rows
            // are projected here.
            CurrentProjector = s => new OrdonnancierVenteEntity
            {
                Id = s.Id,
                ClientSetId = s.ClientSetId,
                // The smallest register number of the sale's lines, as RefreshSingleEntryAsync shows it.
                NumeroOrdre = s.LigneSortieSets.Where(l => l.NumeroOrdreOrdonnancier > 0).Min(l => (int?)l.NumeroOrdreOrdonnancier) ?? 0,
                Date = s.Date,
                CreatedAt = s.CreatedAt,
                NomPatient = s.ClientSet != null ? s.ClientSet.Nom : string.Empty,
                PrenomPatient = s.ClientSet != null ? s.ClientSet.Prenom : string.Empty,
                Employe = s.EmployeSet != null ? s.EmployeSet.Nom + " " + s.EmployeSet.Prenom : "Admin",
                IsAnnule = s.IsAnnuleOrdonnancier,
                HasPiecesJustificatives = s.HasPiecesJustificatives,
                Statut = BuildStatut(s.IsAnnuleOrdonnancier, s.ListePsychotropeType),
                Vente = s,
            };
            _ordonnancierService = ordonnancierService;
            _photoRepository = photoRepository;
            _dialogService = dialogService;
            _clientRepository = clientRepository;

            // The collections must exist before their CollectionChanged handlers are attached on
            // the next lines.
            EntryPhotosOrdonnance = [];
            EntryPhotosCNI = [];

            EntryPhotosOrdonnance.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(HasPhotosOrdonnance));
            EntryPhotosCNI.CollectionChanged += (_, _) => RaisePropertyChanged(nameof(HasPhotosCNI));

            // Replaces the base refresh so that a row is rebuilt by RefreshSingleEntryAsync; any
            // entity that is not an OrdonnancierVenteEntity is ignored, and the command is
            // disabled while a page is loading.
            RefreshEntityCommand = new DelegateCommand<IPKable<int>>(
                async entity =>
                {
                    if (entity is OrdonnancierVenteEntity entry)
                        await RefreshSingleEntryAsync(entry);
                },
                entity => !IsLoading);

            // Each AddCommand call appends to SecondaryCommands, so the order of these calls is
            // the order of the secondary commands; an entry can be cancelled only once.
            AnnulerEntreeCommand = AddCommand(
                "AnnulerEntree",
                "Annuler l'entrée",
                async () => await OnAnnulerEntreeAsync(),
                () => SelectedEntry != null && !SelectedEntry.IsAnnule);

            // Both exports are available only when the current page shows at least one row, yet
            // they export every row of the current query.
            ExportPdfCommand = AddCommand(
                "ExportOrdonnancierPdf",
                "Exporter PDF",
                async () => await OnExportPdfAsync(),
                () => ProjectedEntities?.Count > 0);

            ExportExcelCommand = AddCommand(
                "ExportOrdonnancierExcel",
                "Exporter Excel",
                async () => await OnExportExcelAsync(),
                () => ProjectedEntities?.Count > 0);

            ConfigurerNumeroOrdreCommand = AddCommand(
                "ConfigurerNumeroOrdre",
                "N° d'ordre",
                async () => await OnConfigurerNumeroOrdreAsync(),
                () => ProchainNumeroOrdre >= 1);

            CaptureOrdonnanceCommand = AddCommand(
                "CaptureOrdonnance",
                "Capturer ordonnance",
                async () => await OpenCaptureDialogAsync(TypePhotoOrdonnancier.Ordonnance, "Ordonnance"),
                () => SelectedEntry != null);

            CaptureCNICommand = AddCommand(
                "CaptureCNI",
                "Capturer CNI",
                async () => await OpenCaptureDialogAsync(TypePhotoOrdonnancier.CNI, "Carte nationale d'identité"),
                () => SelectedEntry != null);

            CreerClientFromCniCommand = AddCommand(
                "CreerClientFromCni",
                "Créer",
                async () => await OnCreateClientFromCniAsync(),
                () => SelectedEntry != null);

            // The zoom dialog can return an edited image under "modifiedImage"; it is saved only
            // when the dialog ends with OK and the bytes are non-empty.
            ZoomPhotoCommand = new DelegateCommand<OrdonnancierPhotoItem>(item =>
            {
                if (item?.Bytes == null) return;
                _dialogService.ShowDialog(
                    "ZoomImageView",
                    new DialogParameters { { "Image", item.Bytes } },
                    result =>
                    {
                        if (result.Result != ButtonResult.OK) return;
                        if (result.Parameters.GetValue<byte[]>("modifiedImage") is not { Length: > 0 } bytes) return;
                        _ = ApplyEditedPhotoAsync(item, bytes);
                    },
                    "MessageBoxView");
            });

            // The photo bytes are written unchanged, whatever extension the user picks in the
            // filter.
            SavePhotoCommand = new DelegateCommand<OrdonnancierPhotoItem>(item =>
            {
                if (item?.Bytes == null) return;
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Image JPEG|*.jpg|Image PNG|*.png",
                    FileName = $"Ordonnance_{DateTime.Now:yyyyMMdd_HHmmss}.jpg"
                };
                if (dlg.ShowDialog() == true)
                {
                    try { File.WriteAllBytes(dlg.FileName, item.Bytes); }
                    catch (Exception ex) { MessageBox.Show(ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
                }
            });

            // After confirmation the item is removed from both collections, since it sits in only
            // one of them. The view updates at once, and the database delete and flag sync then
            // run without being awaited.
            DeletePhotoCommand = new DelegateCommand<OrdonnancierPhotoItem>(item =>
            {
                if (item == null) return;
                _dialogService.ShowConfirmation(
                    "Supprimer cette photo définitivement ?",
                    "Supprimer",
                    r =>
                    {
                        if (r.Result != ButtonResult.OK) return;
                        EntryPhotosOrdonnance.Remove(item);
                        EntryPhotosCNI.Remove(item);
                        RaisePropertyChanged(nameof(HasPhotosOrdonnance));
                        RaisePropertyChanged(nameof(HasPhotosCNI));
                        _ = DeletePhotoAsync(item);
                    });
            });

            PiecesJustificativesCommand = new DelegateCommand<OrdonnancierVenteEntity>(
                async entity => await OpenPiecesJustificativesAsync(entity));

            // If the sale already has prescription photos, the detail with its photos opens;
            // otherwise the capture dialog opens directly. SelectedEntry is set first because the
            // capture dialog reads it.
            UploadOrdonnanceCommand = new DelegateCommand<OrdonnancierVenteEntity>(entity =>
            {
                if (entity == null) return;
                SelectedEntry = entity;
                if (entity.HasPhotosOrdonnance)
                    _ = OpenPiecesJustificativesAsync(entity);
                else
                    _ = OpenCaptureDialogAsync(TypePhotoOrdonnancier.Ordonnance, "Ordonnance");
            });

            // Same choice as the prescription upload, keyed on the identity-card photos.
            UploadCNICommand = new DelegateCommand<OrdonnancierVenteEntity>(entity =>
            {
                if (entity == null) return;
                SelectedEntry = entity;
                if (entity.HasPhotosCNI)
                    _ = OpenPiecesJustificativesAsync(entity);
                else
                    _ = OpenCaptureDialogAsync(TypePhotoOrdonnancier.CNI, "Carte nationale d'identité");
            });

            // The exports follow the rows loaded, and the register's sales are loaded on opening.
            ProjectedEntities.CollectionChanged += (_, _) =>
            {
                // CanExecute of both exports depends on the number of projected rows, so every
                // change to that collection re-evaluates them.
                ExportPdfCommand.RaiseCanExecuteChanged();
                ExportExcelCommand.RaiseCanExecuteChanged();
            };
            // This runs last so that the predicate, projector, commands and handlers set above are
            // all in place before the first page loads.
            RefreshCommand.Execute();
        }

        private AppCommand AddCommand(string action, string caption, Func<Task> execute, Func<bool> canExecute)
        {
            // Every command carries the "Ordonnancier" resource and its action key along with its
            // caption and delegates.
            var command = new AppCommand(async () => await execute(), canExecute) { Caption = caption, Resource = "Ordonnancier", Action = action };
            // A new array is built from the previous commands plus this one; when
            // SecondaryCommands is still null, it starts from an empty sequence.
            SecondaryCommands = [.. SecondaryCommands ?? [], command];
            return command;
        }

        /// <summary>
        /// The service returns the number it actually stored. If 5 is asked and 8 comes back, the
        /// warning says it was adjusted to 8, and the bound value then becomes 8.
        /// </summary>
        private async Task OnConfigurerNumeroOrdreAsync()
        {
            if (ProchainNumeroOrdre < 1) return;

            var numero = await _ordonnancierService.TrySetNextNumeroAsync(ProchainNumeroOrdre);
            if (numero == ProchainNumeroOrdre)
            {
                MessageBox.Show($"Le prochain numéro d'ordre a été défini à {numero}.", "Numéro d'ordre",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"Le numéro demandé ({ProchainNumeroOrdre}) est inférieur ou égal au dernier " +
                    $"numéro déjà utilisé. Il a été ajusté à {numero} pour éviter les doublons.", "Numéro d'ordre",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            ProchainNumeroOrdre = numero;
        }

        /// <summary>
        /// Saves the edited bytes of one photo, then reloads the photos of whichever entry is
        /// currently selected so the view shows the stored image.
        /// </summary>
        private async Task ApplyEditedPhotoAsync(OrdonnancierPhotoItem item, byte[] bytes)
        {
            try
            {
                await _photoRepository.UpdatePhotoBytesAsync(item.Id, bytes);
                if (SelectedEntry != null)
                    await LoadEntryPhotosAsync(SelectedEntry.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur d'enregistrement : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only the delete itself is awaited here; the flag sync runs only while an entry is
        /// selected.
        /// </summary>
        private async Task DeletePhotoAsync(OrdonnancierPhotoItem item)
        {
            await _photoRepository.DeleteAsync(item.Id);
            if (SelectedEntry != null)
                await SyncPiecesJustificativesAsync(SelectedEntry.Id);
        }

        /// <summary>
        /// Keeps the sale's HasPiecesJustificatives flag equal to "has at least one prescription
        /// photo and at least one identity-card photo". It reads the two collections, so it must
        /// run after they are reloaded. Example: one prescription photo and no card photo gives
        /// false.
        /// </summary>
        private async Task SyncPiecesJustificativesAsync(int sortieId)
        {
            // Results that arrive after another entry has been selected are dropped, so they
            // cannot change the wrong sale.
            if (SelectedEntry == null || SelectedEntry.Id != sortieId)
                return;

            // The projected row may lack its sale, so the sale is loaded on demand; if it still
            // cannot be found, nothing changes.
            if (SelectedEntry.Vente == null)
                SelectedEntry.Vente = await _ordonnancierService.GetVenteAsync(sortieId);
            if (SelectedEntry.Vente == null)
                return;

            bool expected =
                EntryPhotosOrdonnance.Count > 0 &&
                EntryPhotosCNI.Count > 0;

            // The sale is saved and the row rebuilt only when the flag actually changes, so
            // repeated syncs cost nothing.
            if (SelectedEntry.Vente.HasPiecesJustificatives != expected)
            {
                SelectedEntry.Vente.HasPiecesJustificatives = expected;
                SelectedEntry.HasPiecesJustificatives = expected;
                await _ordonnancierService.UpdateVenteAsync(SelectedEntry.Vente);
                RefreshEntityCommand.Execute(SelectedEntry);
            }
        }

        protected override async Task LoadPagePKables<TResult>(
            System.Linq.Expressions.Expression<Func<SortieVenteSetBase, TResult>> selector,
            int pageIndex,
            System.Linq.Expressions.Expression<Func<SortieVenteSetBase, bool>>? predicate,
            List<object>? parameters = null,
            string searchOrder = "",
            params string[] includs)
        {
            // The base class loads and projects the page, and the projected rows are then filled
            // with their lines and photo counts.
            await base.LoadPagePKables(selector, pageIndex, predicate, parameters, searchOrder, includs);
            await EnrichProjectedEntitiesAsync();
        }

        private async Task EnrichProjectedEntitiesAsync()
        {
            // A snapshot of the rows is taken before the awaits, and only those rows are enriched.
            var entries = ProjectedEntities.OfType<OrdonnancierVenteEntity>().ToList();
            if (entries.Count == 0)
                return;

            var sortieIds = entries.Select(e => e.Id).ToList();
            // Both lookups cover all ids of the page at once and return dictionaries keyed by sale
            // id.
            var lignesBySortie = await _ordonnancierService.GetLignesForSortiesAsync(sortieIds);
            var photoCounts = await _photoRepository.GetCountsBySortieAsync(sortieIds);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                foreach (var entry in entries)
                {
                    // Lines are always cleared and refilled, while photo counts are written only
                    // when the sale has an entry in the counts dictionary; otherwise the previous
                    // counts stay.
                    entry.Lignes.Clear();
                    if (lignesBySortie.TryGetValue(entry.Id, out var lignes))
                    {
                        foreach (var l in lignes)
                            entry.Lignes.Add(l);
                    }

                    if (photoCounts.TryGetValue(entry.Id, out var counts))
                    {
                        entry.NbPhotosOrdonnance = counts.Ordonnance;
                        entry.NbPhotosCNI = counts.Cni;
                    }
                }
            });
        }

        /// <summary>
        /// Rebuilds one row from a freshly loaded sale instead of editing the existing object, then
        /// swaps it in place. If the sale is gone, the row is left untouched.
        /// </summary>
        private async Task RefreshSingleEntryAsync(OrdonnancierVenteEntity entry)
        {
            var vente = await _ordonnancierService.GetVenteAsync(entry.Id);
            if (vente == null)
                return;

            var lignesBySortie = await _ordonnancierService.GetLignesForSortiesAsync([entry.Id]);
            var photoCounts = await _photoRepository.GetCountsBySortieAsync([entry.Id]);

            var updated = new OrdonnancierVenteEntity
            {
                Id = vente.Id,
                ClientSetId = vente.ClientSetId,
                Date = vente.Date,
                CreatedAt = vente.CreatedAt,
                NomPatient = vente.ClientSet?.Nom ?? string.Empty,
                PrenomPatient = vente.ClientSet?.Prenom ?? string.Empty,
                Employe = vente.EmployeSet is not null
                    ? vente.EmployeSet.Nom + " " + vente.EmployeSet.Prenom
                    : "Admin",
                IsAnnule = vente.IsAnnuleOrdonnancier,
                HasPiecesJustificatives = vente.HasPiecesJustificatives,
                Statut = BuildStatut(vente.IsAnnuleOrdonnancier, vente.ListePsychotropeType),
                Vente = vente,
            };

            if (lignesBySortie.TryGetValue(entry.Id, out var lignes))
            {
                foreach (var l in lignes)
                    updated.Lignes.Add(l);

                // The register number shown is the smallest number among the sale's lines; with no
                // lines it keeps the default value.
                if (lignes.Count > 0)
                    updated.NumeroOrdre = lignes.Min(l => l.NumeroOrdre);
            }

            if (photoCounts.TryGetValue(entry.Id, out var counts))
            {
                updated.NbPhotosOrdonnance = counts.Ordonnance;
                updated.NbPhotosCNI = counts.Cni;
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The replacement happens at the same index, so the row keeps its place in the
                // list.
                var idx = ProjectedEntities.IndexOf(entry);
                if (idx >= 0)
                    ProjectedEntities[idx] = updated;

                // Selection and the displayed entity follow the rebuilt row only when they pointed
                // at the old one; otherwise they are left alone.
                if (SelectedEntry == entry)
                {
                    SelectedEntry = updated;
                    if (DisplayedEntity == entry)
                        DisplayedEntity = updated;
                }
            });
        }

        /// <summary>
        /// A cancelled entry reads "Annulé" whatever its list. Otherwise ListeI gives "Psychotrope
        /// L1", ListeII gives "Psychotrope L2", and null or any other value gives "Psychotrope".
        /// </summary>
        private static string BuildStatut(bool isAnnule, ListePsychotrope? liste)
        {
            if (isAnnule)
                return "Annulé";
            return liste switch
            {
                ListePsychotrope.ListeI => "Psychotrope L1",
                ListePsychotrope.ListeII => "Psychotrope L2",
                _ => "Psychotrope"
            };
        }

        private async Task OnConsulterEntreeAsync(OrdonnancierVenteEntity? entity)
        {
            if (entity == null) return;
            await OpenPiecesJustificativesAsync(entity);
        }

        /// <summary>
        /// Selects and displays the entry, then starts loading its photos without waiting for them;
        /// IsLoadingPhotos is cleared when that load finishes.
        /// </summary>
        private Task OpenPiecesJustificativesAsync(OrdonnancierVenteEntity? entity)
        {
            if (entity == null)
                return Task.CompletedTask;

            SelectedEntry = entity;
            DisplayedEntity = entity;

            // These four commands test SelectedEntry in CanExecute, so they are re-evaluated right
            // after it changes.
            AnnulerEntreeCommand.RaiseCanExecuteChanged();
            CaptureOrdonnanceCommand.RaiseCanExecuteChanged();
            CaptureCNICommand.RaiseCanExecuteChanged();
            CreerClientFromCniCommand.RaiseCanExecuteChanged();

            IsLoadingPhotos = true;
            _ = LoadEntryPhotosAsync(entity.Id);
            return Task.CompletedTask;
        }

        private async Task LoadEntryPhotosAsync(int sortieId)
        {
            // ConfigureAwait(false) lets the continuation leave the UI thread, so the collections
            // are only touched inside the dispatcher call below.
            var photos = await _photoRepository.GetByEntryAsync(sortieId).ConfigureAwait(false);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                EntryPhotosOrdonnance.Clear();
                EntryPhotosCNI.Clear();
                foreach (var p in photos)
                {
                    // Photos are split by type: Ordonnance goes to the first collection, and every
                    // other type goes to the identity-card collection.
                    if (p.Type == TypePhotoOrdonnancier.Ordonnance)
                        EntryPhotosOrdonnance.Add(p);
                    else
                        EntryPhotosCNI.Add(p);
                }
                IsLoadingPhotos = false;
            });
        }

        /// <summary>
        /// Opens the capture dialog for one photo type on the selected sale. The sale must be
        /// loadable; otherwise the dialog does not open.
        /// </summary>
        private async Task OpenCaptureDialogAsync(TypePhotoOrdonnancier type, string title)
        {
            if (SelectedEntry == null) return;

            if (SelectedEntry.Vente == null)
                SelectedEntry.Vente = await _ordonnancierService.GetVenteAsync(SelectedEntry.Id);
            if (SelectedEntry.Vente == null) return;

            _dialogService.ShowDialog(
                "OrdonnancierCaptureDialogView",
                new DialogParameters { { "type", type }, { "title", title } },
                result =>
                {
                    if (result.Result != ButtonResult.OK) return;

                    // The dialog returns its captured images under "images"; a null or empty list
                    // saves nothing.
                    var images = result.Parameters.GetValue<List<byte[]>>("images");
                    if (images == null || images.Count == 0) return;

                    var sortieId = SelectedEntry.Id;
                    // Every captured image is tagged with the type the dialog was opened for.
                    var photos = images.Select(b => (type, b)).ToList();
                    _ = PersistAndReloadPhotosAsync(sortieId, photos);
                },
                "MessageBoxView");
        }

        /// <summary>
        /// Order matters: save, reload the collections, then sync the completeness flag, because
        /// the sync reads the reloaded collections. Any failure in these three steps is shown in a
        /// message box.
        /// </summary>
        private async Task PersistAndReloadPhotosAsync(int sortieId, List<(TypePhotoOrdonnancier, byte[])> photos)
        {
            try
            {
                await _photoRepository.SavePhotosAsync(sortieId, photos);
                await LoadEntryPhotosAsync(sortieId);
                await SyncPiecesJustificativesAsync(sortieId);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur d'enregistrement : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Cancelling marks both the loaded sale and the projected row, saves the sale, and
        /// rebuilds the row; the entry stays in the register with the status "Annulé".
        /// </summary>
        private async Task OnAnnulerEntreeAsync()
        {
            if (SelectedEntry == null) return;

            if (SelectedEntry.Vente == null)
                SelectedEntry.Vente = await _ordonnancierService.GetVenteAsync(SelectedEntry.Id);
            if (SelectedEntry.Vente == null) return;

            SelectedEntry.Vente.IsAnnuleOrdonnancier = true;
            SelectedEntry.IsAnnule = true;
            await _ordonnancierService.UpdateVenteAsync(SelectedEntry.Vente);

            // IsAnnule is now true, so this disables the cancel command for this entry.
            AnnulerEntreeCommand.RaiseCanExecuteChanged();
            RefreshEntityCommand.Execute(SelectedEntry);
        }

        /// <summary>
        /// Returns false on null, empty or whitespace input, and on any text matching none of
        /// CniDateFormats; surrounding spaces are trimmed before parsing.
        /// </summary>
        private static bool TryParseCniDate(string? s, out DateTime value)
        {
            value = default;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            return DateTime.TryParseExact(
                s.Trim(),
                CniDateFormats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out value);
        }

        /// <summary>
        /// A sale can carry only one client: if it already has one, the user is told its name and
        /// nothing else happens.
        /// </summary>
        private async Task OnCreateClientFromCniAsync()
        {
            var entry = SelectedEntry;
            if (entry == null) return;

            if (entry.Vente == null)
                entry.Vente = await _ordonnancierService.GetVenteAsync(entry.Id);

            // When the sale cannot be loaded, Vente stays null, this test is false and the scan
            // dialog still opens.
            if (entry.Vente?.ClientSetId != null)
            {
                var existing = entry.Vente.ClientSet;
                // The client's name is shown when it is loaded; otherwise its id is shown, for
                // example "#42".
                var nom = existing != null ? $"{existing.Nom} {existing.Prenom}".Trim() : $"#{entry.Vente.ClientSetId}";
                _dialogService.ShowMessage(
                    $"Cette vente est déjà rattachée au client « {nom} ».\n\n" +
                    "Pour rattacher un autre client, détachez d'abord le client actuel depuis la fiche vente.",
                    "Client déjà rattaché");
                return;
            }

            OpenCniScanDialogForClientCreation(entry);
        }

        /// <summary>
        /// Card photos already attached to the sale are passed to the scan dialog as preloaded
        /// images, skipping empty ones; with none, no "preloadedImages" parameter is sent.
        /// </summary>
        private void OpenCniScanDialogForClientCreation(OrdonnancierVenteEntity entry)
        {
            var parameters = new DialogParameters();
            var preloaded = EntryPhotosCNI
                .Where(p => p?.Bytes != null && p.Bytes.Length > 0)
                .Select(p => p.Bytes)
                .ToList();
            if (preloaded.Count > 0)
                parameters.Add("preloadedImages", preloaded);

            _dialogService.ShowDialog(
                "CniScanDialogView",
                parameters,
                result =>
                {
                    if (result.Result != ButtonResult.OK)
                        return;

                    PersistClientFromDialogAsync(entry, result.Parameters);
                },
                "MessageBoxView");
        }

        /// <summary>
        /// Cherche un client existant par hash du NIN, sinon par le N° pièce.
        /// </summary>
        private async Task<ClientSet?> FindExistingClientAsync(string nin, string? npi)
        {
            // The NIN lookup runs only when the hash is not null; otherwise the search goes
            // straight to the document number.
            var ninHash = NinHasher.Hash(nin);
            if (ninHash != null)
            {
                var byNin = await _clientRepository.GetFirstOrDefaultAsync(c => c.NinHash == ninHash);
                if (byNin != null)
                    return byNin;
            }

            if (!string.IsNullOrWhiteSpace(npi))
            {
                // The document number is compared trimmed and lowercase on both sides, so " AB12 "
                // matches a stored "ab12".
                var normalized = npi.Trim().ToLowerInvariant();
                return await _clientRepository.GetFirstOrDefaultAsync(
                    c => c.NPI != null && c.NPI.Trim().ToLower() == normalized);
            }

            return null;
        }

        private async Task PersistClientFromDialogAsync(OrdonnancierVenteEntity entry, IDialogParameters p)
        {
            // Every text field from the dialog is trimmed, and a missing one becomes an empty
            // string.
            string readString(string key) => (p.GetValue<string>(key) ?? string.Empty).Trim();

            var nom = readString("nom");
            var prenom = readString("prenom");
            var dob = readString("dateNaissance");
            var npi = readString("npi");
            var adresse = readString("adresse");
            // The two card dates are read raw; TryParseCniDate trims them later.
            var emission = p.GetValue<string>("dateEmission");
            var expiration = p.GetValue<string>("dateExpiration");
            var nin = readString("nin");

            // At least a last name or a first name is required; with both empty, no client is
            // created.
            if (string.IsNullOrEmpty(nom) && string.IsNullOrEmpty(prenom))
            {
                _dialogService.ShowError(
                    "Aucun nom ni prénom n'a pu être extrait des photos. Le client n'a pas été créé.",
                    "Erreur");
                return;
            }

            // A match by NIN hash or document number leads to a proposal to attach that client
            // instead of creating a duplicate. On refusal, nothing is created or attached.
            var existing = await FindExistingClientAsync(nin, npi);
            if (existing != null)
            {
                var details = new System.Text.StringBuilder();
                details.Append($"« {existing.Nom} {existing.Prenom} »");
                if (!string.IsNullOrWhiteSpace(existing.NPI))
                    details.Append($"\nN° pièce : {existing.NPI}");
                if (!string.IsNullOrWhiteSpace(existing.DateNaissance))
                    details.Append($"\nNé(e) le : {existing.DateNaissance}");

                _dialogService.ShowConfirmation(
                    "Un client avec le même numéro d'identification national existe déjà dans la base :\n\n" +
                    $"{details}\n\nVoulez-vous rattacher ce client existant à la vente ?\n" +
                    "(Aucun nouveau client ne sera créé.)",
                    "Client existant trouvé",
                    r =>
                    {
                        if (r.Result != ButtonResult.OK) return;
                        _ = AttachExistingClientAsync(entry, existing);
                    });
                return;
            }

            // Empty document number and address are stored as null, the birth date is kept as the
            // text read from the card, and the hash comes from the same NinHasher used for the
            // lookup.
            ClientSet client = new()
            {
                Nom = nom,
                Prenom = prenom,
                DateNaissance = dob,
                NPI = string.IsNullOrEmpty(npi) ? null : npi,
                Adresse = string.IsNullOrEmpty(adresse) ? null : adresse,
                NinHash = NinHasher.Hash(nin),
                Actif = true,
                DateCreation = DateTime.Now,
            };

            // A card date is set only when it parses; otherwise the field keeps its default.
            if (TryParseCniDate(emission, out var emissionDate))
                client.DateEmissionCin = emissionDate;
            if (TryParseCniDate(expiration, out var expirationDate))
                client.DateExpirationCin = expirationDate;

            try
            {
                await _clientRepository.AddAsync(client);
                // Attaching the client to the sale uses client.Id after AddAsync has completed.
                await _ordonnancierService.UpdateClientAsync(entry.Id, client.Id);
                _dialogService.ShowSuccess($"Client « {client.Nom} {client.Prenom} » créé et rattaché à la vente.", "Succès");
                RefreshEntityCommand.Execute(entry);
            }
            catch (Exception ex)
            {
                _dialogService.ShowError($"Erreur lors de la création du client : {ex.Message}", "Erreur");
            }
        }

        /// <summary>
        /// Links an existing client to the sale and rebuilds the row; on failure the error is shown
        /// and the row is left as it was.
        /// </summary>
        private async Task AttachExistingClientAsync(OrdonnancierVenteEntity entry, ClientSet existing)
        {
            try
            {
                await _ordonnancierService.UpdateClientAsync(entry.Id, existing.Id);
                _dialogService.ShowSuccess($"Client existant « {existing.Nom} {existing.Prenom} » rattaché à la vente.", "Succès");
                RefreshEntityCommand.Execute(entry);
            }
            catch (Exception ex)
            {
                _dialogService.ShowError($"Erreur lors du rattachement du client : {ex.Message}", "Erreur");
            }
        }

        /// <summary>
        /// Toutes les lignes de la requête courante, triées par numéro d'ordre.
        /// </summary>
        private async Task<List<OrdonnancierLigneDto>> LoadExportRowsAsync()
        {
            var rows = await _ordonnancierService.GetLignesAsync(Predicate);
            return rows.OrderBy(r => r.NumeroOrdre).ToList();
        }

        /// <summary>
        /// Writes one CSV line per register line with semicolon separators and nine columns. The
        /// header and each row list the same fields in the same order.
        /// </summary>
        private async Task OnExportExcelAsync()
        {
            try
            {
                var rows = await LoadExportRowsAsync();
                if (rows.Count == 0)
                {
                    MessageBox.Show("Aucune entrée à exporter.", "Exportation",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Fichier CSV (Excel)|*.csv",
                    FileName = $"Ordonnancier_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
                };
                if (dlg.ShowDialog() != true) return;

                var csv = new System.Text.StringBuilder();
                csv.AppendLine("N° d'ordre;Date;Patient;Produit;DCI;Quantité;Liste;Statut;Pièces justificatives");

                foreach (var r in rows)
                {
                    var patient = (r.NomPatient + " " + r.PrenomPatient).Trim();
                    // Only ListeI and ListeII get a label; any other list value leaves the column
                    // empty.
                    var liste = r.ListePsychotropeType switch
                    {
                        ListePsychotrope.ListeI => "Liste I",
                        ListePsychotrope.ListeII => "Liste II",
                        _ => string.Empty
                    };

                    csv.Append(Csv(r.NumeroOrdre.ToString())).Append(';')
                        .Append(Csv(r.Date.ToString("dd/MM/yyyy"))).Append(';')
                        .Append(Csv(patient)).Append(';')
                        .Append(Csv(r.NomProduit)).Append(';')
                        .Append(Csv(r.DCI)).Append(';')
                        .Append(Csv(r.Quantite.ToString(System.Globalization.CultureInfo.InvariantCulture))).Append(';')
                        .Append(Csv(liste)).Append(';')
                        .Append(Csv(BuildStatut(r.IsAnnule, r.ListePsychotropeType))).Append(';')
                        .Append(Csv(r.IsAnnule ? "Annulé" : (r.HasPiecesJustificatives ? "Complet" : "Incomplet")))
                        .AppendLine();
                }

                // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet programs
                // read accented text as UTF-8.
                File.WriteAllText(dlg.FileName, csv.ToString(), new System.Text.UTF8Encoding(true));
                MessageBox.Show($"{rows.Count} ligne(s) exportée(s) vers :\n{dlg.FileName}", "Exportation Excel",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors de l'export : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task OnExportPdfAsync()
        {
            // The export stops when ExportAutoriseAvecMessage returns false.
            if (!FormuleOfficine.ExportAutoriseAvecMessage("pdf")) return;

            try
            {
                var rows = await LoadExportRowsAsync();
                if (rows.Count == 0)
                {
                    MessageBox.Show("Aucune entrée à exporter.", "Exportation",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var printDialog = new PrintDialog();
                // When an A4 printer is found, it is preselected in the print dialog; the user can
                // still choose another queue.
                var a4Printer = PrinterResolver.A4Printer();
                if (a4Printer != null)
                    printDialog.PrintQueue = a4Printer;
                if (printDialog.ShowDialog() != true) return;

                // The page width comes from the chosen printer, so the dialog must be confirmed
                // before the document is built.
                var document = BuildRegisterDocument(rows, printDialog);
                printDialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator,
                    "Ordonnancier — Registre des psychotropes");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors de l'export : {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Quotes a field only if it holds a quote, semicolon, CR or LF, doubling inner quotes:
        /// Dupont;"Jr" becomes "Dupont;""Jr""". A null value becomes an empty field.
        /// </summary>
        private static string Csv(string? value)
        {
            value ??= string.Empty;
            if (value.IndexOfAny(new[] { '"', ';', '\n', '\r' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Builds a title, a subtitle with the print time and row count, and a seven-column table
        /// with one header row and one row per line.
        /// </summary>
        private static FlowDocument BuildRegisterDocument(
            List<OrdonnancierLigneDto> rows,
            PrintDialog printDialog)
        {
            var document = new FlowDocument
            {
                PagePadding = new Thickness(40),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 10,
                ColumnWidth = double.PositiveInfinity,
                PageWidth = printDialog.PrintableAreaWidth,
            };

            // Titre
            document.Blocks.Add(new Paragraph(new Run("Registre des psychotropes — Ordonnancier"))
            {
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 2),
            });
            document.Blocks.Add(new Paragraph(new Run($"Édité le {DateTime.Now:dd/MM/yyyy HH:mm} — {rows.Count} ligne(s)"))
            {
                FontSize = 9,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 12),
            });

            // Tableau
            var table = new Table { CellSpacing = 0 };
            table.BorderBrush = Brushes.LightGray;
            table.BorderThickness = new Thickness(1);

            // Seven relative widths that add up to 1.00, one for each of the seven header labels
            // below; Patient and Produit get the most room.
            double[] widths = { 0.09, 0.12, 0.22, 0.22, 0.18, 0.07, 0.10 };
            foreach (var w in widths)
                table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });

            var header = new TableRowGroup();
            var hr = new TableRow { Background = Brushes.WhiteSmoke };
            foreach (var h in new[] { "N°", "Date", "Patient", "Produit", "DCI", "Qté", "Pièces" })
                hr.Cells.Add(RegisterCell(h, bold: true));
            header.Rows.Add(hr);
            table.RowGroups.Add(header);

            var body = new TableRowGroup();
            foreach (var r in rows)
            {
                var row = new TableRow();
                row.Cells.Add(RegisterCell(r.NumeroOrdre.ToString()));
                row.Cells.Add(RegisterCell(r.Date.ToString("dd/MM/yyyy")));
                row.Cells.Add(RegisterCell($"{r.NomPatient} {r.PrenomPatient}".Trim()));
                row.Cells.Add(RegisterCell(r.NomProduit));
                row.Cells.Add(RegisterCell(r.DCI));
                row.Cells.Add(RegisterCell(r.Quantite.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // Same completeness rule as the CSV's last column: cancelled, then complete or
                // incomplete.
                row.Cells.Add(RegisterCell(r.IsAnnule ? "Annulé" : (r.HasPiecesJustificatives ? "Complet" : "Incomplet")));
                body.Rows.Add(row);
            }
            table.RowGroups.Add(body);

            document.Blocks.Add(table);
            return document;
        }

        /// <summary>
        /// Every cell draws only its right and bottom borders; the table's own border closes the
        /// outer edges.
        /// </summary>
        private static TableCell RegisterCell(string text, bool bold = false)
        {
            return new TableCell(new Paragraph(new Run(text ?? string.Empty))
            {
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                Margin = new Thickness(4, 2, 4, 2),
            })
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0, 0, 1, 1),
            };
        }
    }
}
