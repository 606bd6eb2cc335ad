/*
 * Builds the role-permission screen's view model: the role repository, actions and subscriptions
 * go to the base class with two empty collections, and the catalog repository, dialog service and
 * roles service are kept for later use. RoleSet rows are projected to RoleSetDto for the list, and
 * every change to that list raises OnListeChangee. Saving a role also saves its permission matrix
 * through AfterValider. The constructor starts loading the catalog and the role summaries without
 * waiting for them.
 */
using Prism.Commands;
using Prism.Services.Dialogs;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;
using DalvoNo.Core.DataAccess;
using DalvoNo.Models;
using DalvoNo.Modules.Core;
using System.Collections.ObjectModel;

namespace DalvoNo.Modules.Employes.Roles;

public partial class RolePermissionViewModel
{
    public RolePermissionViewModel(
        IEnumerable<IManagementAction<RoleSet>> actions,
        IEnumerable<Prism.Events.IEventSubscription> subscriptions,
        Repository<RoleSet> repository,
        Repository<PermissionCatalogSet> catalogRepo,
        IDialogService dialogService,
        RolesService roles)
        : base(actions, subscriptions, repository, [], [])
    {
        _catalogRepo = catalogRepo;
        _dialogService = dialogService;
        _roles = roles;

        GroupedPermissions = new ObservableCollection<RolePermissionGroupUI>();
        // Only these five fields reach the list, so any other RoleSet property a view binds to
        // must be added here first.
        CurrentProjector = r => new RoleSetDto
        {
            Id = r.Id,
            Nom = r.Nom,
            Description = r.Description,
            EstParDefaut = r.EstParDefaut,
            Code = r.Code,
        };
        ProjectedEntities.CollectionChanged += OnListeChangee;
        // La matrice du rôle s'enregistre avec le rôle.
        AfterValider += async (s, _) => await EnregistrerMatriceAsync(s as RoleSet);

        ClonerCommand = new AppCommand<IPKable<int>>(async r => await ClonerRoleAsync(r))
        { Caption = "Cloner", ToolTip = "Crée un rôle modifiable avec la même matrice", Resource = "RolePermission", Action = "Add" };
        ToutCocherCommand = new DelegateCommand(() => BasculerAffichees(true));
        ToutDecocherCommand = new DelegateCommand(() => BasculerAffichees(false));
        RetablirOrigineCommand = new DelegateCommand(async () => await RetablirOrigineAsync());

        // The base class's NouveauCommand becomes the primary button, and deletion is the only
        // secondary command.
        PrimaryCommand = NouveauCommand;
        SecondaryCommands =
        [
            new AppCommand<IPKable<int>>(async r => await SupprimerRoleAsync(r))
            { Caption = "Supprimer", Resource = "RolePermission", Action = "Delete" },
        ];

        // Both loads are discarded tasks, so the instance is returned before the catalog and
        // summaries are filled; code that reads GroupedPermissions right after construction may
        // find it empty.
        _ = InitializeCatalogAsync();
        _ = RechargerResumesAsync();
    }
}
