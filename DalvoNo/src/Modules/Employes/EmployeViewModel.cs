using Prism.Commands;
using Prism.Regions;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Models;
using DalvoNo.Modules.Core;
using DalvoNo.Modules.Employes.Roles;
using DalvoNo.Modules.Principal;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DalvoNo.Modules.Employes
{
    [SecureResource("Employes")]
    public class EmployeViewModel : ManyToManyEntityViewModel<EmployeSet, PermissionCatalogSet, EmployeePermission>, INavigationAware, IViewModelHeader
    {
        private readonly Repository<PermissionCatalogSet> _catalogRepo;
        private readonly Repository<RoleSet> _roleRepo;
        private readonly Roles.RolesService _roles;

        // Catalogue et permissions de chaque rôle.
        private List<PermissionCatalogSet> _catalogue = new();
        /// <summary>
        /// Role id to the set of permission ids that role grants. A role missing here is treated as
        /// granting nothing.
        /// </summary>
        private Dictionary<int, HashSet<int>> _matrices = new();

        // Exceptions de l'employé en cours d'édition : droit → accordé ?
        // Régime ouvert, comme à la création : on ne retient que ce qui
        // écarte du rôle.
        private readonly Dictionary<int, bool> _exceptions = new();
        /// <summary>
        /// Employee id the exceptions in _exceptions were read for; null until a read completes.
        /// Saving is skipped unless it matches the validated employee, so exceptions never land on
        /// the wrong record.
        /// </summary>
        private int? _exceptionsLuesPour;

        public EmployeViewModel(
            IEnumerable<IManagementAction<EmployeSet>> actions,
            IEnumerable<Prism.Events.IEventSubscription> subscriptions,
            Repository<EmployeSet> repository,
            Repository<PermissionCatalogSet> catalogRepo,
            Repository<RoleSet> roleRepo,
            Roles.RolesService roles)
            : base(actions, subscriptions, repository, [], [],
                new DalvoNo.Core.Searching.SearchViewModel<EmployeSet>(repository.DbContextFactory, new EmployesFixedCriterionDefinitionFactory()))
        {
            _catalogRepo = catalogRepo;
            _roleRepo = roleRepo;
            _roles = roles;
            InitializeStaticDataAsync();
            AfterValider += EmployeViewModel_AfterValider;
            AfterValider += OnEmployeValide;
            AfterCancel += EmployeViewModel_AfterCancel;
            AfterNouveau += EmployeViewModel_AfterNouveau;
            RevenirAuRoleCommand = new DelegateCommand(RevenirAuRole);
            SecurityCommand = new AppCommand<EmployeSet>(OnEmployeSecurityCommand);
        }

        public string IconParentCommand => "pack://application:,,,/Ressources/Icons/ListEmployesSidebar1.png";

        public string Title => "Employés";

        public ICommand PrimaryCommand { get; set; }

        public IEnumerable<ICommand> SecondaryCommands { get; set; }

        #region Panneau sécurité

        private bool _isSecurityOverlayVisible;
        public bool IsSecurityOverlayVisible
        {
            get => _isSecurityOverlayVisible;
            set => SetProperty(ref _isSecurityOverlayVisible, value);
        }

        public ObservableCollection<PermissionGroupUI> GroupedPermissions { get; } = new();
        public ObservableCollection<RoleSet> AvailableRoles { get; } = new();

        public AppCommand<EmployeSet> SecurityCommand { get; }

        /// <summary>
        /// Prism peut réutiliser une instance qui a déjà servi (navigation
        /// cachée) : tout état propre à une employée est remis à zéro avant
        /// de recharger, sans quoi l'écran serait servi figé sur la première.
        /// </summary>
        protected override void OnAfterUpdateCompleted()
        {
            base.OnAfterUpdateCompleted();
            T2s.Clear();
            TempRemoved.Clear();
            // Exceptions of the previous employee are cleared before the new read, so the boxes
            // briefly show the bare role until ChargerExceptionsAsync completes.
            _exceptions.Clear();
            _exceptionsLuesPour = null;
            RaisePropertyChanged(nameof(RoleSelectionneId));
            SynchroniserCases();

            if (Entity != null)
                ChargerExceptionsAsync(Entity.Id);
        }

        /// <summary>
        /// Relit les rôles, leurs permissions et le catalogue de droits, en
        /// les posant dans la collection visible. Appelée à l'initialisation.
        /// </summary>
        private async Task InitializeStaticDataAsync()
        {
            var rolesBrut = await _roleRepo.GetAllAsync();
            var roles = rolesBrut.OrderBy(r => r.Nom).ToList();
            _catalogue = await _catalogRepo.GetAllAsync();
            // A failed read keeps the previous matrices (empty on the first run), so every right
            // then shows as not granted by the role.
            try { _matrices = await _roles.PermissionsParRoleAsync(); } catch { /* lecture des droits impossible : matrices gardées */ }

            // La collection liée au panneau est vidée puis repeuplée en place
            // sur le thread UI (un remplacement par une nouvelle instance
            // ferait perdre le panneau ouvert).
            Application.Current.Dispatcher.Invoke(() =>
            {
                AvailableRoles.Clear();
                foreach (var r in roles)
                    AvailableRoles.Add(r);

                ReconstruireGroupes(Filtre);
            });
        }

        /// <summary>
        /// Reconstruit les groupes de l'écran depuis le catalogue, le filtre,
        /// les droits du rôle et les exceptions en cours d'édition. Une action
        /// n'est offerte que là où l'écran sait la porter (ScreenCapabilities).
        /// </summary>
        private void ReconstruireGroupes(string filtre)
        {
            var groupes = _catalogue
                .GroupBy(p => p.Resource)
                .OrderBy(g => Roles.ResourceLabels.Get(g.Key));

            GroupedPermissions.Clear();
            foreach (var groupe in groupes)
            {
                // Resources with no known label are left off the screen entirely.
                if (!Roles.ResourceLabels.IsKnown(groupe.Key)) continue;

                var exploitees = Roles.ScreenCapabilities.SupportedActions(groupe.Key);

                var libelleResource = Roles.ResourceLabels.Get(groupe.Key);
                bool resourceMatch = string.IsNullOrWhiteSpace(filtre)
                    || libelleResource.Contains(filtre, StringComparison.OrdinalIgnoreCase);

                // Evaluated again for each resource group; the result depends only on the record's
                // role.
                var duRoleGroupe = DroitsDuRole();

                var ui = new PermissionGroupUI
                {
                    Resource = libelleResource,
                    IconPath = Roles.ResourceIcons.Get(groupe.Key),
                };

                foreach (var p in groupe)
                {
                    // Actions the screen cannot carry are never offered, even if listed in the
                    // catalogue.
                    if (!exploitees.Contains(p.Action)) continue;

                    var libelle = Roles.ResourceLabels.Action(groupe.Key, p.Action);
                    bool actionMatch = string.IsNullOrWhiteSpace(filtre)
                        || resourceMatch
                        || libelle.Contains(filtre, StringComparison.OrdinalIgnoreCase);

                    if (!actionMatch) continue;

                    // In exceptions-only mode a right appears only if it carries an entry;
                    // toggling it back to the role default removes it from the next rebuild.
                    if (ExceptionsSeulement && !_exceptions.ContainsKey(p.Id))
                        continue;

                    var action = new PermissionActionUI
                    {
                        PermissionId = p.Id,
                        Action = libelle,
                    };
                    // Poser runs before OnChanged is attached, so building the list never records
                    // an exception.
                    action.Poser(duRoleGroupe.Contains(p.Id), ExceptionDe(p.Id));
                    action.OnChanged = HandleOverrideChanged;   // le panneau ne réagit jamais à sa propre pose
                    ui.Actions.Add(action);
                }

                // Groups left empty by the filter or the exceptions-only mode are not shown.
                if (ui.Actions.Count > 0)
                    GroupedPermissions.Add(ui);
            }

            RafraichirSynthese();
        }

        /// <summary>Droits du rôle de l'employé en édition — celui de la fiche,
        /// tant qu'il n'est pas validé, pas celui mémorisé en base.</summary>
        private HashSet<int> DroitsDuRole() =>
            Entity?.RoleId is int roleId && _matrices.TryGetValue(roleId, out var droits)
                ? droits
                : new HashSet<int>();

        /// <summary>
        /// L'exception de l'employé sur un droit — null s'il n'en a pas : il
        /// suit son rôle.
        /// </summary>
        private bool? ExceptionDe(int permissionId) =>
            _exceptions.TryGetValue(permissionId, out var accorde) ? accorde : null;

        /// <summary>
        /// Met les cases d'accord avec les droits du rôle en cours et les
        /// exceptions de l'employé.
        /// </summary>
        private void SynchroniserCases()
        {
            var duRole = DroitsDuRole();
            foreach (var ui in GroupedPermissions.SelectMany(g => g.Actions))
                ui.Poser(duRole.Contains(ui.PermissionId), ExceptionDe(ui.PermissionId));
            RafraichirSynthese();
        }

        private void HandleOverrideChanged(PermissionActionUI actionUI, bool coche)
        {
            if (Entity == null) return;

            bool accordeParLeRole = DroitsDuRole().Contains(actionUI.PermissionId);

            // Regime ouvert : on ne conserve que l'ecart par rapport au role.
            var exception = DroitsEffectifs.ExceptionPour(accordeParLeRole, coche);
            if (exception is bool accorde)
                _exceptions[actionUI.PermissionId] = accorde;
            else
                _exceptions.Remove(actionUI.PermissionId);

            // Le marqueur suit la case ; la pose n'interroge pas le panneau.
            actionUI.Poser(accordeParLeRole, exception);
            RafraichirSynthese();
        }

        /// <summary>Le rôle de l'employé dans la fiche.</summary>
        public int? RoleSelectionneId
        {
            get => Entity?.RoleId;
            set
            {
                // Same role or no record: nothing to redo, and no redundant rebuild.
                if (Entity == null || Entity.RoleId == value) return;
                Entity.RoleId = value;
                RaisePropertyChanged(nameof(RoleSelectionneId));

                // Un autre rôle, un autre accord : les cases repartent du
                // nouveau rôle. Avec le filtre des exceptions, la liste se
                // reconstruit ; sinon les cases sont simplement reposées.
                if (ExceptionsSeulement)
                    ReconstruireGroupes(_filtre);
                else
                    SynchroniserCases();
            }
        }

        public ICommand RevenirAuRoleCommand { get; }
        /// <summary>
        /// Retire toutes les exceptions en cours d'édition, après confirmation.
        /// </summary>
        private void RevenirAuRole()
        {
            // Nothing to clear, or no record: no confirmation is shown.
            if (Entity == null || _exceptions.Count == 0) return;

            if (MessageBox.Show(
                $"Retirer les {_exceptions.Count} exception(s) de cet employé ?\n\n" +
                $"Il n'aura plus que les droits de son rôle. Rien n'est enregistré " +
                $"tant que vous ne validez pas.",
                "Revenir au rôle", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK)
                return;

            // Only memory is cleared; the stored exceptions change only when the record is
            // validated.
            _exceptions.Clear();
            ReconstruireGroupes(_filtre);
        }

        private bool _exceptionsSeulement;

        /// <summary>Synthèse en clair des exceptions.</summary>
        public string Synthese
        {
            get => _synthese; private set => SetProperty(ref _synthese, value);
        }
        private string _synthese;

        private void RafraichirSynthese()
        {
            var duRole = DroitsDuRole();
            var visibles = _catalogue
                .Where(c => Roles.RolesService.EstVisible(c.Resource, c.Action))
                .Select(c => c.Id)
                .ToHashSet();

            // Une exception hors de l'écran — ou redevenue l'accord du rôle —
            // n'est pas comptée.
            var visiblesStockees = new Dictionary<int, bool>(_exceptions)
                .Where(e => visibles.Contains(e.Key))
                .ToList();

            var accordees = visiblesStockees.Count(e => e.Value && !duRole.Contains(e.Key));
            var retirees = visiblesStockees.Count(e => !e.Value && duRole.Contains(e.Key));

            // The role count covers the whole role set, including rights not shown on screen.
            Synthese = DroitsDuRole().Count + " accordés par le rôle"
                       + (retirees > 0 ? $", {retirees} retirés" : "")
                       + (accordees > 0 ? $", {accordees} accordés en plus" : "");
        }

        /// <summary>
        /// Ne montre que les droits qui portent une exception.
        /// </summary>
        public bool ExceptionsSeulement
        {
            get => _exceptionsSeulement;
            set
            {
                if (SetProperty(ref _exceptionsSeulement, value))
                    ReconstruireGroupes(_filtre);
            }
        }

        private string _filtre;
        public string Filtre
        {
            get => _filtre;
            set
            {
                if (SetProperty(ref _filtre, value))
                    ReconstruireGroupes(_filtre);
            }
        }

        /// <summary>
        /// Ouvre le panneau sur l'employé de la fiche courante.
        /// </summary>
        private async Task OpenSecurityPanelAsync(EmployeSet employeSet)
        {
            if (employeSet == null) return;

            // Chaque ouverture relit les rôles et leurs permissions en base
            // avant d'ouvrir le panneau. Échec de lecture : on ouvre avec ce
            // qui est déjà en mémoire.
            try
            {
                var roles = (await _roleRepo.GetAllAsync()).OrderBy(r => r.Nom).ToList();
                var matrices = await _roles.PermissionsParRoleAsync();

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _matrices = matrices;

                    AvailableRoles.Clear();
                    foreach (var r in roles)
                        AvailableRoles.Add(r);
                });
            }
            catch
            {
                // Lecture des rôles / droits impossible : on ouvre avec ce
                // qui est déjà en mémoire.
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The record is loaded on the UI thread before the panel becomes visible, so the
                // template switch sees the chosen employee.
                UpdateCommand.Execute(employeSet);
            });
            IsSecurityOverlayVisible = true;
        }

        private async void OnEmployeSecurityCommand(EmployeSet e)
            => await OpenSecurityPanelAsync(e);

        /// <summary>Enregistre les exceptions de l'employé validé, si elles
        /// ont été lues pour lui. Les retraits devenus sans objet pour son
        /// rôle sont écartés avant l'enregistrement.</summary>
        private async Task EnregistrerExceptionsAsync(EmployeSet employe)
        {
            // Without a completed read for this employee, saving would replace their stored
            // exceptions with an empty or foreign set.
            if (employe == null || _exceptionsLuesPour != employe.Id) return;

            try
            {
                var parRole = employe.RoleId is int roleId && _matrices.TryGetValue(roleId, out var droits)
                    ? droits
                    : new HashSet<int>();
                // A stored removal of a right the new role no longer grants is dropped before
                // saving. ToList takes a copy first because the loop removes from the same
                // dictionary.
                foreach (var retiree in DroitsEffectifs.RetraitsSansObjet(_exceptions, parRole).ToList())
                    _exceptions.Remove(retiree);

                // A copy is passed, so later edits to _exceptions do not change what is being
                // saved.
                await _roles.AppliquerExceptionsAsync(employe.Id, new Dictionary<int, bool>(_exceptions));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Les permissions de l'employé n'ont pas été enregistrées : {ex.Message}",
                    "Sécurité", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void OnEmployeValide(object employe, EventArgs a)
            => await EnregistrerExceptionsAsync(employe as EmployeSet);

        private void OnEmployeAnnulation(object a, EventArgs b) => OublierExceptions();

        private void OublierExceptions()
        {
            _exceptions.Clear();
            _exceptionsLuesPour = null;
            T2s.Clear();
            TempRemoved.Clear();
        }

        private void EmployeViewModel_AfterValider(object? sender, EventArgs e)
        {
            IsSecurityOverlayVisible = false;
        }

        /// <summary>Nouvelle fiche : pas de rôle ni d'exception, le combo et les cases repartent à vide.</summary>
        private void EmployeViewModel_AfterNouveau(object? sender, EventArgs e)
        {
            OublierExceptions();
            RaisePropertyChanged(nameof(RoleSelectionneId));
            ReconstruireGroupes(_filtre);
        }

        private void EmployeViewModel_AfterCancel(object? sender, EventArgs e)
        {
            IsSecurityOverlayVisible = false;
            // Edits are thrown away on cancel; the next record load reads them again.
            _exceptions.Clear();
            _exceptionsLuesPour = null;
        }

        /// <summary>Relit les exceptions de l'employé pour la fiche courante —
        /// jamais pour une fiche plus récente.</summary>
        private async Task ChargerExceptionsAsync(int employeId)
        {
            try
            {
                var exceptions = await _roles.ExceptionsAsync(employeId);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The read is asynchronous: if the user moved to another record meanwhile,
                    // this result belongs to an older one and is dropped rather than overwriting
                    // the current exceptions.
                    if (Entity?.Id != employeId) return;   // une autre fiche, plus récente

                    _exceptions.Clear();
                    foreach (var e in exceptions)
                        _exceptions[e.Key] = e.Value;

                    _exceptionsLuesPour = employeId;
                    RaisePropertyChanged(nameof(RoleSelectionneId));
                    ReconstruireGroupes(_filtre);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Lecture des permissions de l'employé impossible : {ex.Message}",
                    "Sécurité", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion

        /// <summary>
        /// Commande de la barre latérale : ouvre la liste des employés.
        /// </summary>
        public static AppCommand AppCommand { get; set; } = new AppCommand(
            async () => await AppCommandAction())
        {
            Caption = "Liste des employés",
            Icon1Path = "pack://application:,,,/Ressources/Icons/ListEmployesSidebar1.png",
            Icon2Path = "pack://application:,,,/Ressources/Icons/ListEmployesSidebar2.png",
            ToolTip = "Ouvre la liste des employés et leur fiche (contrat, permissions)",
            Resource = "Employes",
            Action = "View"
        };

        private static async Task AppCommandAction()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrincipalViewModel.RegionManager.RequestNavigate("TabRegion", "EmployeView");
            });
        }

        private async void OnEmployeCommand(EmployeSet selected)
        {
            await ConsultEntityAction(selected);
        }

        /// <summary>
        /// Affiche la fiche de l'employé sélectionné, lue en base.
        /// </summary>
        private async Task ConsultEntityAction(EmployeSet selected)
        {
            if (selected == null) return;

            // Only the listed fields are read; other members of the displayed entity keep their
            // default values.
            var entity = await _repository.GetProjectedByIdAsync(e => new EmployeSet
            {
                Nom = e.Nom,
                Prenom = e.Prenom,
                Actif = e.Actif,
                Telephone = e.Telephone,
                DateEmbauche = e.DateEmbauche,
                Observations = e.Observations,
                BloquerPinHorsHoraires = e.BloquerPinHorsHoraires,
            }, selected.Id);

            DisplayedEntity = entity;
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            RefreshCommand.Execute();
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
