/*
 * Backs the settings screen: it loads, edits and saves the pharmacy parameters, the officine
 * record, application and backup settings, the quick-action list and the set of products whose
 * quantity is entered by hand, and it also runs manual backups, local and off-site restores,
 * network server discovery, printer, CHIFA and Telegram checks, and mobile-access enrolment.
 * RefreshAction is the one shown place that assigns Settings and BackupSettings, and most methods
 * dereference both, so it has to run before them. SaveAction validates the multi-user rules,
 * writes each store in a fixed order, then publishes events so other screens can react. Quick
 * actions and the manual-quantity grid are edited in memory and persisted only on save. Long
 * operations share a pattern: a bool flag blocks re-entry and a status string reports progress and
 * errors.
 */
using GongSolutions.Wpf.DragDrop;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Configurations.Parametres.Services;
using DalvoNo.Modules.CHIFA.Services;
using DalvoNo.Modules.Core.Notifications;
using DalvoNo.Modules.Employes.Services;
using DalvoNo.Modules.Principal;
using DalvoNo.Setup;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Configurations.Parametres
{
    [SecureResource("Parametres")]
    public partial class ParametresViewModel : BindableBase, IViewModelHeader, IDropTarget
    {
        /// <summary>
        /// Loads and saves the ParametreSet bound as Parametre; used by Initialize, RefreshAction
        /// and SaveAction.
        /// </summary>
        private readonly IParametresService _parametresService;
        /// <summary>
        /// Refreshed at the end of each save and used to test the CHIFA connection string.
        /// </summary>
        private readonly IChifaParametresService _chifaService;
        /// <summary>
        /// Only the first row is ever read; a row with Id 0 is treated as new and inserted on save.
        /// </summary>
        private readonly Repository<OfficineSet> _officineRepository;
        /// <summary>
        /// Only asked whether any employee exists, which gates the multi-user mode.
        /// </summary>
        private readonly Repository<EmployeSet> _employeRepository;
        /// <summary>
        /// Used only at the end of SaveAction to announce the new multi-user flag and the completed
        /// save.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Used only by TesterTelegram to send a test message.
        /// </summary>
        private readonly PharmacistNotifier _pharmacistNotifier;
        /// <summary>
        /// Shows the restore confirmation dialog inside RestaurerFichierAsync.
        /// </summary>
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Asked for the "Parametres"/"Restaurer" authorization before any restore; a refusal ends
        /// the restore silently.
        /// </summary>
        private readonly ICriticalActionGate _criticalActionGate;

        private ParametreSet _parametre;
        /// <summary>
        /// Reports a fixed Update state to the header, whatever has been loaded.
        /// </summary>
        public EntityViewModelState EntityViewModelState => EntityViewModelState.Update;
        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ParametresSidebar1.png";
        public string Title => "Paramètres";
        public ICommand PrimaryCommand { get; }
        public IEnumerable<ICommand> SecondaryCommands { get; }

        /// <summary>
        /// Stays null until LoadAsync returns; SaveAction and TesterTelegram dereference it, so
        /// they assume it has been loaded.
        /// </summary>
        public ParametreSet? Parametre
        {
            get => _parametre;
            set => SetProperty(ref _parametre, value);
        }

        // === Produits designés en saisie manuelle de quantité ===

        private readonly Modules.Produits.ProduitsRepository _produitsRepository;
        /// <summary>
        /// Supplies the lookup list of every product, keyed by id and showing NomCommercial.
        /// </summary>
        private readonly IForeignKeyCacheService _lookups;

        /// <summary>Ids chargés depuis la base, pour calculer les modifs à enregistrer.</summary>
        private List<Guid> _produitsQteManuelleCharges = new();

        /// <summary>
        /// Working copy edited by the grid; until EnregistrerProduitsQteManuelleAsync runs it may
        /// differ from the ids held in _produitsQteManuelleCharges.
        /// </summary>
        public ObservableCollection<ProduitDesigneVm> ProduitsQteManuelle { get; } = new();

        /// <summary>
        /// Filled once by ChargerProduitsQteManuelleAsync and reused on later refreshes, since it
        /// is only loaded while null.
        /// </summary>
        private IEnumerable<DalvoNo.Core.ForeignKeys.ForeignKeyEntity<Guid>>? _produitsDisponibles;
        public IEnumerable<DalvoNo.Core.ForeignKeys.ForeignKeyEntity<Guid>>? ProduitsDisponibles
        {
            get => _produitsDisponibles;
            set => SetProperty(ref _produitsDisponibles, value);
        }

        /// <summary>
        /// Id picked in the product selector; AjouterProduitQteManuelle reads it and sets it back
        /// to null after a successful add.
        /// </summary>
        private Guid? _produitQteManuelleAAjouter;
        public Guid? ProduitQteManuelleAAjouter
        {
            get => _produitQteManuelleAAjouter;
            set => SetProperty(ref _produitQteManuelleAAjouter, value);
        }

        private string? _qteManuelleStatus;
        public string? QteManuelleStatus
        {
            get => _qteManuelleStatus;
            set => SetProperty(ref _qteManuelleStatus, value);
        }

        /// <summary>
        /// Computed, so it raises no change notification by itself; every method that changes
        /// ProduitsQteManuelle raises it explicitly.
        /// </summary>
        public bool ListeDesigneeVide => ProduitsQteManuelle.Count == 0;

        public ICommand AjouterProduitQteManuelleCommand { get; }
        public ICommand RetirerProduitQteManuelleCommand { get; }

        private ApplicationSettings? _settings;
        private BackupSettings? _backupSettings;
        /// <summary>
        /// ScheduledHour as it was last loaded or saved. SaveAction compares against it to detect a
        /// new hour: loaded 2, user picks 3, they differ, provisioning starts and this becomes 3,
        /// so saving again without a change does not relaunch it.
        /// </summary>
        private int _loadedBackupScheduledHour;
        private string? _backupStatus;
        /// <summary>
        /// Re-entry guard for SauvegarderMaintenant; also bindable so the view can reflect a
        /// running backup.
        /// </summary>
        private bool _isRunningBackup;
        public ApplicationSettings? Settings
        {
            get => _settings;
            set => SetProperty(ref _settings, value);
        }

        public BackupSettings? BackupSettings
        {
            get => _backupSettings;
            set => SetProperty(ref _backupSettings, value);
        }

        public string? BackupStatus
        {
            get => _backupStatus;
            set => SetProperty(ref _backupStatus, value);
        }

        public bool IsRunningBackup
        {
            get => _isRunningBackup;
            set => SetProperty(ref _isRunningBackup, value);
        }

        public ICommand ChoisirDossierSauvegardeCommand { get; }
        public ICommand SauvegarderMaintenantCommand { get; }

        // === Restauration ===

        private async Task SauvegarderMaintenant()
        {
            // A second click while the first backup is still awaiting returns immediately instead
            // of starting a parallel run.
            if (IsRunningBackup) return;
            IsRunningBackup = true;
            BackupStatus = "Sauvegarde en cours…";
            try
            {
                // Stores the value of ChifaConnection.ResolveSansSecret for the current Settings
                // into the backup settings before either path runs; SaveAction does the same
                // before writing those settings.
                BackupSettings.ChifaConnectionSnapshot = ChifaConnection.ResolveSansSecret(Settings);
                var service = new Infrastructure.Database.EmbeddedPostgresService();
                // A null path means no elevated worker is available, so the in-process branch
                // below is used.
                var eleve = Infrastructure.Database.HorsSite.LanceurSauvegardeEleve.CheminWorker();
                // The elevated route is taken only when the worker exists and this process is not
                // already administrator; otherwise the backup runs here directly.
                if (eleve != null
                    && !Infrastructure.Database.HorsSite.DossierSauvegardeVerrou.ProcessusAdministrateur())
                {
                    // Le dossier des sauvegardes est protégé (administrateur seulement) : la sauvegarde
                    // passe par un processus élevé, qui recharge les réglages depuis le disque.
                    try { BackupSettingsService.Save(BackupSettings); } catch { /* best-effort */ }
                    // The settings are written just above because the elevated process reloads
                    // them from disk rather than reading this object; a failed write is swallowed
                    // and the backup is still attempted.
                    BackupStatus = "Sauvegarde en cours… (acceptez l'invite d'administrateur)";
                    // confirmee is false when the elevated launch was not accepted; rapport may be
                    // null even when it was accepted, and both cases are handled below.
                    var (confirmee, rapport) = await Infrastructure.Database.HorsSite.LanceurSauvegardeEleve
                        .ExecuterAsync(eleve, service, BackupSettings.BackupFolderPath);
                    // Picks one of three messages: cancellation, missing report, or one line per
                    // database result followed by at most one journal line, the last one starting
                    // with "hors site : " (ordinal match). Two results and three matching journal
                    // lines give three status lines.
                    BackupStatus = !confirmee
                        ? "❌ Annulée : la sauvegarde manuelle demande l'accord d'un administrateur — le dossier des sauvegardes est protégé contre les rançongiciels. La sauvegarde automatique de la nuit n'en a pas besoin."
                        : rapport == null
                            ? "❌ La sauvegarde n'a pas rendu de compte rendu — voir backup.log dans le dossier de sauvegarde."
                            : string.Join("\n",
                                rapport.Resultats.Select(r => $"{r.Database} : {(r.Success ? "✅" : "❌")} {r.Message}")
                                    .Concat(rapport.Journal.Where(l => l.StartsWith("hors site : ", StringComparison.Ordinal)).TakeLast(1)));
                    // La restauration propose par défaut la sauvegarde que l'utilisateur vient de faire.
                    if (IsRestoreDisponible)
                        RefreshRestorableBackups();
                }
                else
                {
                    // In-process backup, used when no elevated worker is found or this process
                    // already has administrator rights.
                    var backups = new Infrastructure.Database.DatabaseBackupService(service);
                    var results = await backups.RunBackupAsync(BackupSettings);
                    // An empty result list is reported as no database selected; otherwise each
                    // result gets its own line.
                    BackupStatus = results.Count == 0
                        ? "Aucune base sélectionnée pour la sauvegarde."
                        : string.Join("\n", results.Select(r => $"{r.Database} : {(r.Success ? "✅" : "❌")} {r.Message}"));
                }
            }
            catch (Exception ex)
            {
                // Any exception from either path becomes the status text; the finally block
                // re-enables the button in every case.
                BackupStatus = $"❌ Échec : {ex.Message}";
            }
            finally
            {
                IsRunningBackup = false;
            }
        }

        /// <summary>
        /// Get-only and never set in the methods shown; it gates every call to
        /// RefreshRestorableBackups.
        /// </summary>
        public bool IsRestoreDisponible { get; }

        /// <summary>
        /// Filled by RefreshRestorableBackups from the backup folder; cleared and rebuilt on each
        /// call.
        /// </summary>
        public ObservableCollection<Infrastructure.Database.BackupFileInfo> RestorableBackups { get; } = new();
        private Infrastructure.Database.BackupFileInfo? _selectedRestoreBackup;
        public Infrastructure.Database.BackupFileInfo? SelectedRestoreBackup
        {
            get => _selectedRestoreBackup;
            set => SetProperty(ref _selectedRestoreBackup, value);
        }

        private string? _restoreStatus;
        public string? RestoreStatus
        {
            get => _restoreStatus;
            set => SetProperty(ref _restoreStatus, value);
        }

        /// <summary>
        /// Re-entry guard shared by Restaurer, RestaurerHorsSite and RestaurerFichierAsync.
        /// </summary>
        private bool _isRunningRestore;
        public bool IsRunningRestore
        {
            get => _isRunningRestore;
            set => SetProperty(ref _isRunningRestore, value);
        }

        public ICommand ActualiserSauvegardesCommand { get; }
        public ICommand RestaurerCommand { get; }
        public ICommand RestaurerHorsSiteCommand { get; }

        /// <summary>
        /// Either the first officine row or a fresh blank instance, so it is not null after
        /// Initialize or RefreshAction.
        /// </summary>
        private OfficineSet? _officine;
        public OfficineSet? Officine
        {
            get => _officine;
            set => SetProperty(ref _officine, value);
        }

        private string? _securiteStatus;
        public string? SecuriteStatus
        {
            get => _securiteStatus;
            set => SetProperty(ref _securiteStatus, value);
        }

        private bool _hasEmployes;
        public bool HasEmployes
        {
            get => _hasEmployes;
            set
            {
                // MultiUserDisabledHint is derived from this flag, so its notification is raised
                // only when the value actually changes.
                if (SetProperty(ref _hasEmployes, value))
                    RaisePropertyChanged(nameof(MultiUserDisabledHint));
            }
        }

        /// <summary>Raison affichée (bulle d'aide) quand le multi-utilisateur est désactivé faute d'employé.</summary>
        public string? MultiUserDisabledHint => HasEmployes
            ? null
            : "Aucun employé défini — créez au moins un employé pour activer le mode multi-utilisateur.";

        /// <summary>
        /// Filled by LoadImprimantes from the local print server.
        /// </summary>
        public ObservableCollection<string> Imprimantes { get; } = new();

        /// <summary>
        /// Returns MaxQuickActions as an instance property.
        /// </summary>
        public int MaxQuickActionsDisplay => MaxQuickActions;

        /// <summary>
        /// Upper bound on selected quick actions, enforced in LoadQuickActions, AddQuickAction,
        /// DragOver and Drop.
        /// </summary>
        public const int MaxQuickActions = 10;

        /// <summary>
        /// The catalog minus the selected keys, further filtered by the search text; rebuilt by
        /// RebuildAvailableQuickActions.
        /// </summary>
        public ObservableCollection<PrincipalViewModel.CommandSearchItem> AvailableQuickActions { get; } = new();
        /// <summary>
        /// Ordered selection; SaveAction stores its keys joined with "||".
        /// </summary>
        public ObservableCollection<PrincipalViewModel.CommandSearchItem> SelectedQuickActions { get; } = new();

        private string _quickActionSearchText = string.Empty;
        public string QuickActionSearchText
        {
            get => _quickActionSearchText;
            set
            {
                // Every change of text rebuilds the available list, so filtering follows typing.
                if (SetProperty(ref _quickActionSearchText, value))
                    RebuildAvailableQuickActions();
            }
        }

        private PrincipalViewModel.CommandSearchItem? _selectedAvailableQuickAction;
        public PrincipalViewModel.CommandSearchItem? SelectedAvailableQuickAction
        {
            get => _selectedAvailableQuickAction;
            set => SetProperty(ref _selectedAvailableQuickAction, value);
        }

        private PrincipalViewModel.CommandSearchItem? _selectedSelectedQuickAction;
        public PrincipalViewModel.CommandSearchItem? SelectedSelectedQuickAction
        {
            get => _selectedSelectedQuickAction;
            set => SetProperty(ref _selectedSelectedQuickAction, value);
        }

        public ICommand AddQuickActionCommand { get; }
        public ICommand RemoveQuickActionCommand { get; }
        public ICommand MoveQuickActionUpCommand { get; }
        public ICommand MoveQuickActionDownCommand { get; }

        /// <summary>
        /// Filled by RechercherServeurs; a saved server name is kept even when discovery does not
        /// find it.
        /// </summary>
        public ObservableCollection<string> Serveurs { get; } = new();

        private string? _chifaTestResult;
        public string? ChifaTestResult
        {
            get => _chifaTestResult;
            set => SetProperty(ref _chifaTestResult, value);
        }

        private string? _serveursStatus;
        public string? ServeursStatus
        {
            get => _serveursStatus;
            set => SetProperty(ref _serveursStatus, value);
        }

        /// <summary>
        /// Re-entry guard for RechercherServeurs.
        /// </summary>
        private bool _isRechercheServeurs;
        public bool IsRechercheServeurs
        {
            get => _isRechercheServeurs;
            set => SetProperty(ref _isRechercheServeurs, value);
        }

        private string? _imprimanteTestResult;
        public string? ImprimanteTestResult
        {
            get => _imprimanteTestResult;
            set => SetProperty(ref _imprimanteTestResult, value);
        }

        private string? _telegramTestResult;
        public string? TelegramTestResult
        {
            get => _telegramTestResult;
            set => SetProperty(ref _telegramTestResult, value);
        }

        /// <summary>
        /// Re-entry guard for TesterTelegram.
        /// </summary>
        private bool _isTesterTelegram;
        public bool IsTesterTelegram
        {
            get => _isTesterTelegram;
            set => SetProperty(ref _isTesterTelegram, value);
        }

        public ICommand TesterChifaCommand { get; }
        public ICommand RechercherServeursCommand { get; }
        public ICommand VerifierImprimantesCommand { get; }
        public ICommand TesterTelegramCommand { get; }

        /// <summary>
        /// "Accès mobile" disponible seulement si l'agent est embarqué.
        /// </summary>
        public bool IsAgentMobileDisponible { get; } = Infrastructure.Agent.AgentEnrolmentService.EstDisponible();

        /// <summary>
        /// Vrai quand le poste est déjà enrôlé.
        /// </summary>
        public bool IsAgentEnrole
        {
            get => _isAgentEnrole;
            set => SetProperty(ref _isAgentEnrole, value);
        }
        /// <summary>
        /// Set to true after a successful enrolment in ActiverAccesMobile.
        /// </summary>
        private bool _isAgentEnrole;

        /// <summary>Email du compte portail pour "Accès mobile".</summary>
        public string? EmailPortailAgent
        {
            get => _emailPortailAgent;
            set => SetProperty(ref _emailPortailAgent, value);
        }
        private string? _emailPortailAgent;

        /// <summary>Mot de passe du compte portail — jamais stocké, utilisé pour 1 enrôlement uniquement.</summary>
        public string? MotDePassePortailAgent
        {
            get => _motDePassePortailAgent;
            set => SetProperty(ref _motDePassePortailAgent, value);
        }
        /// <summary>
        /// Cleared by ActiverAccesMobile before the enrolment call starts.
        /// </summary>
        private string? _motDePassePortailAgent;

        public string? AgentMobileStatus
        {
            get => _agentMobileStatus;
            set => SetProperty(ref _agentMobileStatus, value);
        }
        private string? _agentMobileStatus;

        public bool IsEnrolementEnCours
        {
            get => _isEnrolementEnCours;
            set => SetProperty(ref _isEnrolementEnCours, value);
        }
        /// <summary>
        /// Re-entry guard for ActiverAccesMobile.
        /// </summary>
        private bool _isEnrolementEnCours;

        public ICommand ActiverAccesMobileCommand { get; }

        /// <summary>
        /// Static, so the command and its captions are shared by every instance and exist before
        /// any view model is built.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(AppCommandAction)
        {
            Caption = "Paramètres",
            Icon1Path = "pack://application:,,,/Ressources/Icons/Parametre2Sidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/Parametre2Sidebar2.png"
        };

        /// <summary>
        /// Queues the navigation on the UI dispatcher, asking the shared region manager to show
        /// "ParametresView" in "TabRegion".
        /// </summary>
        private static void AppCommandAction()
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "ParametresView"));
        }

        /// <summary>
        /// Rebuilds the printer list from the local print queues, sorted with the default string
        /// comparer.
        /// </summary>
        private void LoadImprimantes()
        {
            // Cleared first so repeated calls never duplicate names.
            Imprimantes.Clear();
            try
            {
                // Any exception here is swallowed by the catch below; names added before the
                // failure stay in the list.
                using var server = new System.Printing.LocalPrintServer();
                foreach (var name in server.GetPrintQueues()
                    .Select(q => q.Name)
                    .OrderBy(n => n))
                    Imprimantes.Add(name);
            }
            catch
            {
                // Spooler indisponible : la liste reste vide, la saisie manuelle demeure.
            }
        }

        /// <summary>
        /// Rebuilds the selection from Settings.QuickActionKeys. With "a||b||zz" where zz is not in
        /// the catalog, the result is a then b; an empty or null string falls back to the default
        /// keys.
        /// </summary>
        private void LoadQuickActions()
        {
            SelectedQuickActions.Clear();
            // Dictionary by key so lookups are direct; if the catalog repeated a key, the later
            // entry would win.
            var all = new Dictionary<string, PrincipalViewModel.CommandSearchItem>();
            foreach (var entry in PrincipalViewModel.CommandCatalog)
                all[entry.Key] = entry;
            // RemoveEmptyEntries drops blanks, so "a||||b" still yields two keys.
            string[] keys = (Settings.QuickActionKeys ?? string.Empty)
                .Split("||", StringSplitOptions.RemoveEmptyEntries);
            if (keys.Length == 0)
                keys = PrincipalViewModel.DefaultQuickActionKeys;

            foreach (var key in keys)
            {
                // Unknown keys are skipped and loading stops adding once MaxQuickActions items are
                // in.
                if (all.TryGetValue(key, out var item) && SelectedQuickActions.Count < MaxQuickActions)
                    SelectedQuickActions.Add(item);
            }

            // Run after the selection is built so the available list excludes what was just
            // selected.
            RebuildAvailableQuickActions();
        }

        private void RebuildAvailableQuickActions()
        {
            // Keys of the current selection, used to hide them from the available list.
            var selected = SelectedQuickActions.Select(s => s.Key).ToHashSet();
            // Empty or blank search text gives zero tokens, which disables the text filter
            // entirely.
            var tokens = NormalizeForSearch(QuickActionSearchText).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            AvailableQuickActions.Clear();
            foreach (var item in PrincipalViewModel.CommandCatalog)
            {
                if (selected.Contains(item.Key))
                    continue;
                if (tokens.Length > 0)
                {
                    // Uses the item's SearchKey when it is set, otherwise the normalized caption
                    // and group joined by a space.
                    var haystack = item.SearchKey ?? NormalizeForSearch(item.Caption + " " + item.Group);
                    // Every token must appear: "pre caisse" keeps only items whose text holds both
                    // "pre" and "caisse".
                    if (!tokens.All(t => haystack.Contains(t)))
                        continue;
                }
                AvailableQuickActions.Add(item);
            }
        }

        /// <summary>
        /// Normalise pour une recherche insensible à la casse ET aux accents :
        /// « prelevements » retrouve « Prélèvements », « caisse » retrouve « Caisse »…
        /// </summary>
        private static string NormalizeForSearch(string? text)
        {
            // Null, empty or whitespace returns an empty string, which yields no search tokens.
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            // FormD decomposition splits an accented letter into its base letter plus a combining
            // mark, e.g. "é" becomes "e" followed by a combining acute accent.
            var decomposed = text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(decomposed.Length);
            foreach (var ch in decomposed)
            {
                // Combining marks are NonSpacingMark characters; skipping them leaves only the
                // base letters.
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            }
            // Recomposes whatever sequences remain into their canonical composed form.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Adds the item highlighted in the available list, unless nothing is highlighted or the
        /// selection is full.
        /// </summary>
        private void AddQuickAction()
        {
            if (SelectedAvailableQuickAction is null)
                return;
            if (SelectedQuickActions.Count >= MaxQuickActions)
                return;

            // The rebuild after adding removes the item from the available list.
            SelectedQuickActions.Add(SelectedAvailableQuickAction);
            RebuildAvailableQuickActions();
        }

        /// <summary>
        /// True when the candidate is the selected collection itself or a collection view over it,
        /// as the drag-drop library may report either form; a null candidate gives false.
        /// </summary>
        private bool IsSelectedList(System.Collections.IEnumerable? candidate)
            => candidate is var c
               && (ReferenceEquals(c, SelectedQuickActions)
                   || (c is ICollectionView view && ReferenceEquals(view.SourceCollection, SelectedQuickActions)));

        /// <summary>
        /// Same test as IsSelectedList, against the available collection.
        /// </summary>
        private bool IsAvailableList(System.Collections.IEnumerable? candidate)
            => candidate is var c
               && (ReferenceEquals(c, AvailableQuickActions)
                   || (c is ICollectionView view && ReferenceEquals(view.SourceCollection, AvailableQuickActions)));

        /// <summary>
        /// Only CommandSearchItem data is handled. Drops into the selected list from outside are
        /// refused when it is full, and drags where neither side is the selected list are refused;
        /// returning without setting Effects leaves them unaccepted.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo?.Data is not PrincipalViewModel.CommandSearchItem)
                return;
            bool targetSelected = IsSelectedList(dropInfo.TargetCollection);
            bool sourceSelected = IsSelectedList(dropInfo.DragInfo?.SourceCollection);
            if (targetSelected && !sourceSelected && SelectedQuickActions.Count >= MaxQuickActions)
                return;
            if (!targetSelected && !sourceSelected)
                return;

            // Insert marker when reordering or adding into the selected list, a highlight when
            // dropping back into the available list.
            dropInfo.DropTargetAdorner = targetSelected
                ? DropTargetAdorners.Insert
                : DropTargetAdorners.Highlight;
            dropInfo.Effects = DragDropEffects.Move;
        }

        /// <summary>
        /// Handles the three accepted moves: reorder inside the selected list, add from available,
        /// remove by dropping into available.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            if (dropInfo?.Data is not PrincipalViewModel.CommandSearchItem dragged)
                return;
            bool targetSelected = IsSelectedList(dropInfo.TargetCollection);
            bool sourceSelected = IsSelectedList(dropInfo.DragInfo?.SourceCollection);

            if (targetSelected && sourceSelected)
            {
                // Réordonner dans la liste des sélectionnées
                int oldIndex = SelectedQuickActions.IndexOf(dragged);
                // A dragged item no longer in the list is ignored.
                if (oldIndex < 0)
                    return;
                // InsertIndex counts positions before the item is removed, so moving downward
                // shifts it by one: in [A,B,C,D], dropping A before D gives 3, adjusted to 2,
                // leaving [B,C,A,D].
                int newIndex = dropInfo.InsertIndex;
                if (oldIndex < newIndex)
                    newIndex--;
                // Clamps to a valid index: dropping A past the end gives 4, adjusted to 3, already
                // the last index, so A ends up last.
                newIndex = Math.Max(0, Math.Min(newIndex, SelectedQuickActions.Count - 1));
                // Move is skipped when the item would land where it already is.
                if (newIndex != oldIndex)
                    SelectedQuickActions.Move(oldIndex, newIndex);
            }
            else if (targetSelected)
            {
                // Ajout depuis la liste disponible
                if (SelectedQuickActions.Count >= MaxQuickActions)
                    return;
                // Clamped to 0..Count, so a drop beyond the last item appends.
                int index = Math.Max(0, Math.Min(dropInfo.InsertIndex, SelectedQuickActions.Count));
                SelectedQuickActions.Insert(index, dragged);
                // Rebuild hides the newly added item from the available list.
                RebuildAvailableQuickActions();
            }
            else if (sourceSelected && IsAvailableList(dropInfo.TargetCollection))
            {
                // Retrait par dépôt dans la liste disponible
                SelectedQuickActions.Remove(dragged);
                // Rebuild makes the removed item reappear in the available list, subject to the
                // current search.
                RebuildAvailableQuickActions();
            }
        }

        /// <summary>
        /// Removes the item highlighted in the selected list and rebuilds the available list.
        /// </summary>
        private void RemoveQuickAction()
        {
            if (SelectedSelectedQuickAction is null)
                return;

            SelectedQuickActions.Remove(SelectedSelectedQuickAction);
            RebuildAvailableQuickActions();
        }

        private void MoveQuickActionUp()
        {
            var item = SelectedSelectedQuickAction;
            if (item is null)
                return;
            var index = SelectedQuickActions.IndexOf(item);
            // The first item cannot move up, and -1 (not found) is also rejected.
            if (index <= 0)
                return;
            SelectedQuickActions.Move(index, index - 1);
        }

        private void MoveQuickActionDown()
        {
            var item = SelectedSelectedQuickAction;
            if (item is null)
                return;
            var index = SelectedQuickActions.IndexOf(item);
            // The last item cannot move down, and a missing item is rejected.
            if (index < 0 || index >= SelectedQuickActions.Count - 1)
                return;
            SelectedQuickActions.Move(index, index + 1);
        }

        /// <summary>
        /// Charge les produits désignés + toute la liste des produits (pour le
        /// sélecteur de la grille).
        /// </summary>
        private async Task ChargerProduitsQteManuelleAsync()
        {
            // Each entry pairs a product id with its name; the id is Item1.
            var produits = await _produitsRepository.GetProduitsQteManuelleAsync();
            // Snapshot of persisted ids, used by EnregistrerProduitsQteManuelleAsync to compute
            // what to add and remove.
            _produitsQteManuelleCharges = produits.Select(p => p.Item1).ToList();
            ProduitsQteManuelle.Clear();
            foreach (var (id, nom) in produits)
                ProduitsQteManuelle.Add(new ProduitDesigneVm(id, nom));

            // The full lookup list is fetched only the first time and then reused.
            if (ProduitsDisponibles == null)
            {
                ProduitsDisponibles = await _lookups.GetLookupListAsync<ProduitSet, Guid>(p => p.NomCommercial);
            }
            // Raised because the grid contents were replaced wholesale.
            RaisePropertyChanged(nameof(ListeDesigneeVide));
        }

        /// <summary>Ajoute le produit choisi dans la liste de la grille (pas persisté avant Enregistrer).</summary>
        private void AjouterProduitQteManuelle()
        {
            // Rejects both null and Guid.Empty with a prompt to pick a product.
            if (ProduitQteManuelleAAjouter is not Guid id || id == Guid.Empty)
            {
                QteManuelleStatus = "Choisissez d'abord un produit dans la liste.";
                return;
            }
            // Each product appears at most once in the grid.
            if (ProduitsQteManuelle.Any(p => p.Id == id))
            {
                QteManuelleStatus = "Ce produit est déjà dans la liste.";
                return;
            }
            // Name taken from the lookup list; it is null if the id is not found there.
            var nom = ProduitsDisponibles?.FirstOrDefault(p => p.Id == id)?.Value;
            ProduitsQteManuelle.Add(new ProduitDesigneVm(id, nom));
            // Resets the picker so the same product is not re-added by accident.
            ProduitQteManuelleAAjouter = null;
            QteManuelleStatus = $"« {nom} » ajouté. N'oubliez pas d'enregistrer.";
            RaisePropertyChanged(nameof(ListeDesigneeVide));
        }

        /// <summary>
        /// Nothing happens when produit is null or not in the grid, since Remove then returns
        /// false.
        /// </summary>
        private void RetirerProduitQteManuelle(ProduitDesigneVm? produit)
        {
            if (produit is null || !ProduitsQteManuelle.Remove(produit))
                return;
            QteManuelleStatus = $"« {produit.Nom} » retiré. N'oubliez pas d'enregistrer.";
            RaisePropertyChanged(nameof(ListeDesigneeVide));
        }

        /// <summary>Enregistre la grille : retire les produits ôtés, designe les ajoutés.</summary>
        private async Task EnregistrerProduitsQteManuelleAsync()
        {
            // Diffs the grid against the snapshot: loaded {A,B}, grid {B,C} gives C set to true
            // and A set to false, with B untouched.
            var voulus = ProduitsQteManuelle.Select(p => p.Id).ToList();
            foreach (var ajoute in voulus.Except(_produitsQteManuelleCharges))
                await _produitsRepository.SetQteModifiableManuellementAsync(ajoute, true);
            foreach (var retire in _produitsQteManuelleCharges.Except(voulus))
                await _produitsRepository.SetQteModifiableManuellementAsync(retire, false);
            // Becomes the new baseline so the next save only writes further changes.
            _produitsQteManuelleCharges = voulus;

            // Applied with the complete desired list after the database writes.
            Modules.Sorties.LignesSorties.PolitiqueQteSortie.Appliquer(voulus);
        }

        /// <summary>
        /// Loads parameters, the product grid, the officine and the employee check; it writes
        /// Settings.IsMultiUserMode, so Settings must already be set.
        /// </summary>
        private async Task Initialize()
        {
            Parametre = await _parametresService.LoadAsync();
            await ChargerProduitsQteManuelleAsync();

            // A blank OfficineSet keeps Id 0, which makes SaveAction insert it instead of
            // updating.
            Officine = await _officineRepository.GetFirstOrDefaultAsync(o => true) ?? new OfficineSet();

            // Multi-user mode is forced off when no employee exists.
            HasEmployes = await _employeRepository.AnyAsync(_ => true);
            if (!HasEmployes)
                Settings.IsMultiUserMode = false;
        }

        /// <summary>
        /// Validates first and aborts without writing anything: multi-user without employees is
        /// switched off and reported, and multi-user needs an admin PIN of exactly four characters
        /// after trimming, so " 1234 " passes and "12345" fails.
        /// </summary>
        private async Task SaveAction()
        {
            if (Settings.IsMultiUserMode && !HasEmployes)
            {
                Settings.IsMultiUserMode = false;
                SecuriteStatus = "Impossible d'activer le multi-utilisateur : aucun employé n'est défini.";
                return;
            }

            if (Settings.IsMultiUserMode)
            {
                var pin = Officine?.AdminPin?.Trim();
                if (string.IsNullOrWhiteSpace(pin) || pin.Length != 4)
                {
                    SecuriteStatus = "Mode multi-utilisateur : définissez un code admin de 4 caractères avant d'enregistrer.";
                    return;
                }
            }

            // Cleared only once validation has passed.
            SecuriteStatus = null;

            // Writes parameters first, then the product flags, then the quick-action keys and the
            // settings file, then the officine.
            await _parametresService.SaveAsync(Parametre!);
            await EnregistrerProduitsQteManuelleAsync();
            // Joined with "||", the same separator LoadQuickActions splits on.
            Settings.QuickActionKeys = string.Join(
                "||",
                SelectedQuickActions.Select(q => q.Key));
            SettingsService.Save(Settings!);

            // Id 0 means the row was never stored, so it is inserted; otherwise it is updated.
            if (Officine != null)
            {
                if (Officine.Id == 0)
                {
                    await _officineRepository.AddAsync(Officine);
                }
                else
                {
                    await _officineRepository.UpdateAsync(Officine);
                }
            }

            // Called after the settings file and the officine have been written.
            await _chifaService.RefreshAsync();

            // Connexion CHIFA effective → aussi dans les réglages de sauvegarde.
            BackupSettings!.ChifaConnectionSnapshot =
                ChifaConnection.ResolveSansSecret(Settings);
            // The snapshot above is written to disk with the rest of the backup settings.
            BackupSettingsService.Save(BackupSettings);

            // Un nouvel horaire vaut aussi pour la tâche planifiée système : il est appliqué
            // après l'invite d'élévation, en tâche de fond pour que l'UI reste réactive.
            if (BackupSettings.ScheduledHour != _loadedBackupScheduledHour)
            {
                // Updated before launching so that a second save with the same hour does not start
                // provisioning again.
                _loadedBackupScheduledHour = BackupSettings.ScheduledHour;
                BackupStatus = "Nouvel horaire enregistré — confirmez l'invite d'élévation pour l'appliquer immédiatement (sinon, appliqué à la prochaine réparation automatique).";
                // Fire-and-forget on a worker thread; its result is discarded and does not delay
                // the save.
                _ = Task.Run(() => App.TryElevatedProvision());
            }
            else if (Infrastructure.Protection.ReglagesProteges.EnAttente(BackupSettings))
            {
                // Réglages de sauvegarde encore à appliquer par un processus élevé.
                BackupStatus = "Réglages de sauvegarde enregistrés — confirmez l'invite d'administrateur pour que la sauvegarde automatique les applique.";
                // Same background provisioning, used when the hour is unchanged but
                // ReglagesProteges.EnAttente reports pending backup settings.
                _ = Task.Run(() => App.TryElevatedProvision());
            }

            // Published last, after every write, carrying the possibly forced multi-user flag.
            _eventAggregator.GetEvent<MultiUserModeChangedEvent>().Publish(Settings.IsMultiUserMode);
            _eventAggregator.GetEvent<ParametresSavedEvent>().Publish();
        }

        /// <summary>
        /// Reloads every source and clears every status. Settings is loaded before LoadQuickActions
        /// and the multi-user reset that read it, and BackupSettings before the hour baseline and
        /// the restore list that read it.
        /// </summary>
        private async Task RefreshAction()
        {
            Parametre = await _parametresService.LoadAsync();
            await ChargerProduitsQteManuelleAsync();
            QteManuelleStatus = null;
            Officine = await _officineRepository.GetFirstOrDefaultAsync(o => true) ?? new OfficineSet();
            // The one shown place where Settings is assigned.
            Settings = SettingsService.Load();
            BackupSettings = BackupSettingsService.Load();
            // Baseline for detecting a changed backup hour on the next save.
            _loadedBackupScheduledHour = BackupSettings.ScheduledHour;
            if (IsRestoreDisponible)
                RefreshRestorableBackups();
            LoadQuickActions();
            HasEmployes = await _employeRepository.AnyAsync(_ => true);
            if (!HasEmployes)
                Settings.IsMultiUserMode = false;
            ChifaTestResult = null;
            ImprimanteTestResult = null;
            TelegramTestResult = null;
            SecuriteStatus = null;
            BackupStatus = null;
            RestoreStatus = null;
        }

        /// <summary>
        /// Opens a folder picker starting at the current folder if it exists; cancelling leaves the
        /// path unchanged, and the new path reaches disk only through a later save or manual
        /// backup.
        /// </summary>
        private void ChoisirDossierSauvegarde()
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Choisir le dossier de sauvegarde",
                InitialDirectory = Directory.Exists(BackupSettings!.BackupFolderPath)
                    ? BackupSettings.BackupFolderPath : null
            };
            if (dialog.ShowDialog() == true)
                BackupSettings.BackupFolderPath = dialog.FolderName;
        }

        /// <summary>
        /// Liste les sauvegardes restaurables du dossier courant, pour la base
        /// principale et la base des médias.
        /// </summary>
        private void RefreshRestorableBackups()
        {
            // Cleared first; a blank folder path leaves the list empty.
            RestorableBackups.Clear();
            if (string.IsNullOrWhiteSpace(BackupSettings!.BackupFolderPath))
                return;
            var service = new Infrastructure.Database.EmbeddedPostgresService();
            // Searches the folder for backups of the main database name, taken from
            // EmbeddedPostgresService, and of the media database.
            foreach (var backup in Infrastructure.Database.DatabaseBackupService.ListBackups(
                BackupSettings.BackupFolderPath, new[] { service.Database, "DalvoNoMediaDB" }))
                RestorableBackups.Add(backup);
            // Selects the first entry in listed order, or null when none were found.
            SelectedRestoreBackup = RestorableBackups.FirstOrDefault();
        }

        /// <summary>
        /// Ignored while a restore runs or when nothing is selected.
        /// </summary>
        private async Task Restaurer()
        {
            if (IsRunningRestore || SelectedRestoreBackup == null)
                return;
            await RestaurerFichierAsync(SelectedRestoreBackup);
        }

        /// <summary>
        /// Restaure une copie hors site téléchargée depuis le portail, sur N'IMPORTE quel poste :
        /// choix du <c>.sphs</c>, puis de la clé privée de recouvrement si
        /// la copie vient d'un autre poste que celui-ci — sinon la clé du poste est utilisée.
        /// </summary>
        private async Task RestaurerHorsSite()
        {
            // Picks a .sphs copy, then optionally a .pem key; cancelling the key dialog leaves the
            // key null so the station key is used. IsRunningRestore covers only the preparation
            // step; the decrypted file is then restored and erased.
            if (IsRunningRestore)
                return;

            var choixCopie = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Copie hors site téléchargée depuis le portail",
                Filter = "Copie hors site DalvoNo (*.sphs)|*.sphs"
            };
            if (choixCopie.ShowDialog() != true)
                return;

            var choixClé = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Clé de recouvrement SoldaVo (.pem) — Annuler pour utiliser la clé de ce poste",
                Filter = "Clé de recouvrement (*.pem)|*.pem"
            };
            // A cancelled dialog yields null, which selects the local-key path in both the status
            // text and PreparerAsync.
            string? cléUtilisateur = choixClé.ShowDialog() == true ? choixClé.FileName : null;

            IsRunningRestore = true;
            RestoreStatus = cléUtilisateur == null
                ? "Déchiffrement avec la clé de ce poste (autorisation administrateur demandée)…"
                : "Déchiffrement avec la clé de recouvrement…";
            Infrastructure.Database.HorsSite.CopieRestaurable? copie = null;
            try
            {
                // A null prepared copy means it was refused, and the message explains why.
                var (préparée, message) = await Infrastructure.Database.HorsSite.RestaurationHorsSite.PreparerAsync(
                    choixCopie.FileName, cléUtilisateur, new Infrastructure.Database.EmbeddedPostgresService());
                if (préparée == null)
                {
                    RestoreStatus = $"❌ {message}";
                    return;
                }
                copie = préparée;
                // The creation time is stored in UTC and shown in local time.
                RestoreStatus = $"Copie vérifiée : {copie.Base}, du {copie.CreeLeUtc.ToLocalTime():dd/MM/yyyy HH:mm}.";
            }
            catch (Exception ex)
            {
                RestoreStatus = $"❌ Échec : {ex.Message}";
                return;
            }
            finally
            {
                // Runs on every exit from preparation, including both early returns;
                // RestaurerFichierAsync sets the flag again only after confirmation.
                IsRunningRestore = false;
            }

            // FilePath points at the decrypted file while FileName shows the name of the
            // downloaded copy; the erase callback runs just before the restart.
            try
            {
                // La copie déchiffrée devient une « sauvegarde » comme les autres ; on supprime le
                // clair juste après la restauration.
                await RestaurerFichierAsync(new Infrastructure.Database.BackupFileInfo
                {
                    Database = copie.Base,
                    FilePath = copie.CheminBackup,
                    FileName = Path.GetFileName(choixCopie.FileName),
                    CreatedUtc = copie.CreeLeUtc,
                    SizeBytes = copie.TailleOctets
                }, avantRedemarrage: () =>
                    Infrastructure.Database.HorsSite.RestaurationHorsSite.Effacer(copie.CheminBackup));
            }
            finally
            {
                // Sécurité : si RestaurerFichierAsync s'est arrêté avant (confirmation annulée,
                // autorisation refusée…), on évacue le clair.
                Infrastructure.Database.HorsSite.RestaurationHorsSite.Effacer(copie.CheminBackup);
            }
        }

        /// <summary>
        /// Restaure un fichier après autorisation de l'action critique et confirmation,
        /// puis redémarre l'application.
        /// </summary>
        private async Task RestaurerFichierAsync(
            Infrastructure.Database.BackupFileInfo fichier,
            Action? avantRedemarrage = null)
        {
            // Authorization comes before the confirmation dialog, so a refusal never shows it.
            if (!await _criticalActionGate.RequireAsync("Parametres", "Restaurer"))
                return;

            var parameters = new DialogParameters
            {
                { "Database", fichier.Database },
                { "FileName", fichier.FileName },
                { "CreatedUtc", fichier.CreatedUtc },
                { "SizeBytes", fichier.SizeBytes }
            };
            // Turns the callback-based dialog into an awaitable result, true only when the dialog
            // closes with OK.
            var confirmationTcs = new TaskCompletionSource<bool>();
            _dialogService.ShowDialog("RestoreConfirmationView", parameters, result =>
                confirmationTcs.SetResult(result.Result == ButtonResult.OK), "MessageBoxView");
            var confirmed = await confirmationTcs.Task;

            if (!confirmed)
                return;

            // Set only after confirmation, so cancelling at either step leaves the flag untouched.
            IsRunningRestore = true;
            RestoreStatus = "Restauration en cours…";
            try
            {
                var restore = new Infrastructure.Database.DatabaseRestoreService(
                    new Infrastructure.Database.EmbeddedPostgresService());
                var result = await restore.RestoreAsync(fichier.Database, fichier.FilePath);
                // On failure the flag is reset so the user can retry; on success it stays set
                // because the application restarts.
                if (!result.Success)
                {
                    RestoreStatus = $"❌ Échec : {result.Message}";
                    IsRunningRestore = false;
                    return;
                }

                RestoreStatus = "✅ Restauration terminée — redémarrage de l'application…";
                // Hook run after a successful restore and before restarting, used by the off-site
                // flow to erase the decrypted copy.
                avantRedemarrage?.Invoke();
                RestartApplication();
            }
            catch (Exception ex)
            {
                RestoreStatus = $"❌ Échec : {ex.Message}";
                IsRunningRestore = false;
            }
        }

        /// <summary>
        /// Starts a new process from the current executable, skipped if ProcessPath is empty, and
        /// always shuts down in finally with the close confirmation bypassed, whether or not the
        /// launch succeeded.
        /// </summary>
        private static void RestartApplication()
        {
            // La base vient d'être restaurée : on relance l'application.
            try
            {
                // Relâcher le mutex d'instance unique : sinon le nouveau processus
                // démarre en instance secondaire et l'application semble « se fermer ».
                Infrastructure.InstanceUnique.Liberer();
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exe,
                        UseShellExecute = true
                    });
            }
            catch
            {
                // L'utilisateur devra relancer à la main.
            }
            finally
            {
                PrincipalViewModel.BypassCloseConfirmation = true;
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Runs discovery on a worker thread, then fills Serveurs on the dispatcher, keeping the
        /// saved server at the top if it was not found (case-insensitive).
        /// </summary>
        private async Task RechercherServeurs()
        {
            if (IsRechercheServeurs)
                return;
            IsRechercheServeurs = true;
            ServeursStatus = "Recherche réseau en cours…";
            try
            {
                // Off-thread: the network sweep would otherwise freeze the UI.
                var found = await Task.Run(NetworkServers.DiscoverAsync);
                // Marshal back to the dispatcher thread for ObservableCollection mutation.
                var saved = Settings?.ChifaServerName;
                // Invoke is synchronous, so the list is complete when the count below is read.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    Serveurs.Clear();
                    foreach (var s in found)
                        Serveurs.Add(s);
                    // Keep a previously-saved server visible even when it is down.
                    if (!string.IsNullOrWhiteSpace(saved)
                        && !Serveurs.Contains(saved, StringComparer.OrdinalIgnoreCase))
                        Serveurs.Insert(0, saved);
                });
                // The count includes a saved server inserted without being found.
                ServeursStatus = $"{Serveurs.Count} poste(s) trouvé(s) sur le réseau.";
            }
            catch (Exception ex)
            {
                ServeursStatus = $"Échec de la recherche : {ex.Message}";
            }
            finally
            {
                IsRechercheServeurs = false;
            }
        }

        /// <summary>
        /// Tests the connection from ChifaConnection.Resolve, not the variant stored with backups;
        /// there is no re-entry guard.
        /// </summary>
        private async Task TesterChifa()
        {
            ChifaTestResult = "Connexion en cours…";
            string? connexion = ChifaConnection.Resolve(Settings);
            var result = await _chifaService.TestConnectionAsync(connexion);
            ChifaTestResult = result.Message;
        }

        /// <summary>
        /// There is no catch, so an exception from SendTestAsync propagates; finally still clears
        /// the flag.
        /// </summary>
        private async Task TesterTelegram()
        {
            if (IsTesterTelegram)
                return;
            IsTesterTelegram = true;
            TelegramTestResult = "Envoi en cours…";
            try
            {
                // Uses the chat id of the loaded Parametre, so parameters must be loaded first.
                var (ok, message) = await _pharmacistNotifier.SendTestAsync(Parametre.TelegramChatIdPharmacien);
                TelegramTestResult = (ok ? "✅ " : "❌ ") + message;
            }
            finally
            {
                IsTesterTelegram = false;
            }
        }

        /// <summary>
        /// Enrôle le poste pour l'accès mobile avec le compte portail ;
        /// le mot de passe n'est pas conservé.
        /// </summary>
        private async Task ActiverAccesMobile()
        {
            // Copies the credentials and clears the bound password before the call, so it is
            // cleared even when enrolment throws.
            if (IsEnrolementEnCours)
                return;
            IsEnrolementEnCours = true;
            AgentMobileStatus = "Enrôlement en cours…";
            var email = EmailPortailAgent;
            var mdp = MotDePassePortailAgent;
            MotDePassePortailAgent = null; // jamais gardé en mémoire de l'UI.
            try
            {
                var resultat = await Infrastructure.Agent.AgentEnrolmentService.EnrolerAsync(email, mdp);
                // The status prefix follows resultat.Succes, and only success marks the station as
                // enrolled.
                AgentMobileStatus = (resultat.Succes ? "✅ " : "❌ ") + resultat.Message;
                if (resultat.Succes)
                    IsAgentEnrole = true;
            }
            catch (Exception ex)
            {
                AgentMobileStatus = "❌ Échec : " + ex.Message;
            }
            finally
            {
                IsEnrolementEnCours = false;
            }
        }

        /// <summary>
        /// Reports, one line each, the printer resolved for barcodes, A4, preparations and
        /// receipts, in that order, using the same PrinterResolver calls as printing; an unresolved
        /// printer shows the name chosen in Settings.
        /// </summary>
        private void VerifierImprimantes()
        {
            static string Resolve(System.Printing.PrintQueue? q, string label, string chosen)
                => q is null ? $"{label} : aucune imprimante (choix : « {chosen} »)" : $"{label} : {q.Name}";

            // Les MÊMES résolutions que les impressions réelles — sinon le test ment.
            var code = Modules.Core.Printing.PrinterResolver.BarcodePrinter();
            var a4 = Modules.Core.Printing.PrinterResolver.A4Printer();
            var prep = Modules.Core.Printing.PrinterResolver.PreparationsPrinter();
            var ticket = Modules.Core.Printing.PrinterResolver.TicketPrinter();

            ImprimanteTestResult = string.Join("\n",
                Resolve(code, "Codes-barres", Settings!.ImprimanteCodeBarre),
                Resolve(a4, "A4", Settings.ImprimanteA4),
                Resolve(prep, "Préparations", Settings.ImprimantePreparations),
                Resolve(ticket, "Tickets de caisse", Settings.ImprimanteTicket));
        }
    }
}
