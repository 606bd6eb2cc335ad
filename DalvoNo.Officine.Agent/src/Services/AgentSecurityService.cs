using DalvoNo.Core.Security;
using DalvoNo.Core.Security.Entities;
using DalvoNo.Core.Security.Models;
using DalvoNo.Core.Security.Services;
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Roles;
using DalvoNo.Modules.Employes.Services;

namespace DalvoNo.Officine.Agent.Services;

/// <summary>
/// Mobile-side security: synchronous checks always deny, and only CanExecuteAsAsync consults the
/// database for a given employee.
/// </summary>
public class AgentSecurityService : ISecurityService
{
    public event EventHandler SecurityChanged = (_, _) => { };

    public PermissionSet CurrentPermissions { get; } = new([]);

    public string CurrentUser { get; set; } = "Mobile";

    // Identité de l'employé courant — dictée par l'ambiance, jamais persistée.
    public int? CurrentUserId
    {
        // Setter ignored: the employee comes only from AmbianceEmploye.Definir.
        get => AmbianceEmploye.EmployeId;
        set { }
    }

    /// <summary>An employee (or the admin, -1) set by the ambiance for the request in progress.</summary>
    public bool IsAuthenticated => CurrentUserId is not null;

    public bool IsAdminSession
    {
        // Always false and not settable, so no caller can elevate this service to an admin
        // session.
        get => false;
        set { }
    }

    public required Func<AppDbContext> DbFactory { get; init; }

    public bool CanExecute(object resource, object action) => false;

    public bool CanExecute(string permissionKey) => false;

    public Task<bool> CanExecuteAsAsync(int userId, string resource, string action) =>
        VerifierAsync(userId, resource, action);

    /// <summary>Recalcule les droits d'un employé depuis la base — rien n'est persisté ici, c'est de la lecture pure.</summary>
    public static async Task<IReadOnlyList<PermissionEntry>> ChargerPermissionsAsync(
        Func<AppDbContext> dbFactory, int employeId, CancellationToken ct = default)
    {
        using AppDbContext db = dbFactory();
        // Opens a fresh context per call; each check hits the database, so rights changes apply
        // immediately with no cache.
        IEnumerable<int> roleIds = await new EmployeRoleProvider().GetRoleIdsForUserAsync(db, employeId);
        return (await PermissionQueries.FlattenAsync<PermissionCatalogSet, RolePermissionSet, EmployeePermission, int, int>(
                db, roleIds, employeId))
            .ToList();
    }

    private async Task<bool> VerifierAsync(int employeId, string resource, string action)
    {
        IReadOnlyList<PermissionEntry> permissions = await ChargerPermissionsAsync(DbFactory, employeId);
        // Case-insensitive match on resource and action; an entry must also be Granted, and no
        // entry means denied.
        return permissions.Any(p =>
            p.Granted &&
            string.Equals(p.Resource, resource, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(p.Action, action, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// No-op: permissions are always recalculated per call rather than loaded.
    /// </summary>
    public void LoadPermissions(IEnumerable<PermissionEntry> entries) { }

    /// <summary>
    /// No-op, as the setter of CurrentUserId: the employee comes only from AmbianceEmploye.Definir.
    /// </summary>
    public Task SetUserAsync(int userId, string userName) => Task.CompletedTask;
}
