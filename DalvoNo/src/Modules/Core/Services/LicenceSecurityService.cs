using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Models;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.Licensing;
using DalvoNo.Models;

namespace DalvoNo.Modules.Core.Services;

/// <summary>
/// Façade de décision : la cascade de rôles/utilisateur de <see cref="SecurityService{TCatalog,TLinks,TEntry}"/> est
/// préservée ; les paliers l'<b>encadrent</b> d'un refus de portée licence, qui prime toujours : une permission accordée
/// explicitement ne débloque pas une ressource hors formule.
/// </summary>
public sealed class LicenceSecurityService : ISecurityService
{
    private readonly SecurityService<PermissionCatalogSet, RolePermissionSet, EmployeePermission> inner;

    public LicenceSecurityService(SecurityService<PermissionCatalogSet, RolePermissionSet, EmployeePermission> inner)
    {
        this.inner = inner;
        // Permission changes from the inner service are re-raised with this façade as sender, so
        // subscribers only need the façade.
        inner.SecurityChanged += (_, e) => this.SecurityChanged?.Invoke(this, e);
        // Dès que les valeurs de licence sont chargées, un changement est signalé au dispatcher
        // pour que menus et gardes se rafraîchissent.
        LicenceFeatures.Chargees += () => Application.Current?.Dispatcher.BeginInvoke(() =>
            this.SecurityChanged?.Invoke(this, EventArgs.Empty));
    }

    private static bool ExcluParFormule(string? resource) => FormuleOfficine.RessourceExclue(resource);

    /// <summary>
    /// The licence check comes first and short-circuits: a resource outside the tier is refused
    /// whatever the roles grant.
    /// </summary>
    public bool CanExecute(object? resource, object? action) =>
        !ExcluParFormule(resource?.ToString()) && inner.CanExecute(resource, action);

    public bool CanExecute(string permissionKey)
    {
        // Keys of the form "Resource:action" are checked against the licence by their resource
        // part. A key without ':', or starting with ':', is checked whole. A null key gives -1 and
        // is passed to the licence check as null.
        var sep = permissionKey?.IndexOf(':') ?? -1;
        return !ExcluParFormule(sep > 0 ? permissionKey![..sep] : permissionKey) && inner.CanExecute(permissionKey);
    }

    public Task<bool> CanExecuteAsAsync(int userId, string resource, string action) =>
        ExcluParFormule(resource) ? Task.FromResult(false) : inner.CanExecuteAsAsync(userId, resource, action);

    public int? CurrentUserId
    {
        get => inner.CurrentUserId;
        set => inner.CurrentUserId = value;
    }

    public string? CurrentUser
    {
        get => inner.CurrentUser;
        set => inner.CurrentUser = value;
    }

    public bool IsAuthenticated => inner.IsAuthenticated;

    public bool IsAdminSession
    {
        get => inner.IsAdminSession;
        set => inner.IsAdminSession = value;
    }

    public PermissionSet CurrentPermissions => inner.CurrentPermissions;

    public event EventHandler? SecurityChanged;

    public void LoadPermissions(IEnumerable<PermissionEntry> entries) => inner.LoadPermissions(entries);

    public Task SetUserAsync(int userId, string userName) => inner.SetUserAsync(userId, userName);
}
