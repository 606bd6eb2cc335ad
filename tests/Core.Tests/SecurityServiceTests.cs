/*
 * Checks SecurityService permission resolution with entity types declared here and an EF Core
 * in-memory database. The model has a catalogue of resource and action pairs, role grants,
 * per-employee grants, and employees holding at most one role. Roles come through an
 * ISecurityRoleProvider and the multi-user mode through IApplicationSettings, which the test
 * changes midway. The assertions fix the order of checks: single-user mode allows everything, then
 * an admin session allows user 0, then an employee's own grant or refusal wins over the role, and
 * anything granted by neither is refused.
 */
using DalvoNo.Core.Security.Entities;
using DalvoNo.Core.Security.Services;
using Microsoft.EntityFrameworkCore;

namespace Core.Tests;

public class SecurityServiceTests
{
    /// <summary>
    /// A grant row points at one catalogue entry through its PermissionId.
    /// </summary>
    public sealed class Catalogue { public int Id { get; set; } public string Resource { get; set; } = ""; public string Action { get; set; } = ""; }
    /// <summary>
    /// Granted defaults to true, so a refusal has to be written with Granted = false.
    /// </summary>
    public sealed class DroitRole { public int Id { get; set; } public int RoleId { get; set; } public int PermissionId { get; set; } public bool Granted { get; set; } = true; }
    /// <summary>
    /// UserId and Granted come from SecurityUserPermission&lt;int&gt;; only the permission link is
    /// added here.
    /// </summary>
    public sealed class DroitEmploye : SecurityUserPermission<int> { public int PermissionId { get; set; } }
    public sealed class Employe { public int Id { get; set; } public int? RoleId { get; set; } }

    /// <summary>
    /// Every instance built with the same name opens the same in-memory store. The seeding context
    /// and the contexts the service opens later therefore see the same rows.
    /// </summary>
    private sealed class Base(string nom) : DbContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder o) => o.UseInMemoryDatabase(nom);
        protected override void OnModelCreating(ModelBuilder b)
        {
            b.Entity<Catalogue>(); b.Entity<DroitRole>(); b.Entity<DroitEmploye>(); b.Entity<Employe>();
        }
    }

    /// <summary>The employee's single role, as the desktop program stores it.</summary>
    private sealed class RoleDeLEmploye : ISecurityRoleProvider
    {
        /// <summary>
        /// Returns zero or one role id. An employee with a null RoleId, or an unknown id, yields an
        /// empty list.
        /// </summary>
        public async Task<IEnumerable<int>> GetRoleIdsForUserAsync(DbContext db, int userId)
            => await db.Set<Employe>().Where(e => e.Id == userId && e.RoleId != null).Select(e => e.RoleId!.Value).ToListAsync();
    }

    /// <summary>
    /// Starts in multi-user mode, so permissions are checked until the test switches the mode off.
    /// </summary>
    private sealed class Reglages : IApplicationSettings { public bool IsMultiUserMode { get; set; } = true; }

    [Fact]
    public async Task Grants_and_refuses_by_role_and_action_with_employee_exceptions_first()
    {
        // A fresh GUID names the store, which keeps this test's rows apart from any other
        // in-memory database.
        var nom = Guid.NewGuid().ToString();
        using (var db = new Base(nom))
        {
            db.AddRange(
                new Catalogue { Id = 1, Resource = "ventes", Action = "create" },
                new Catalogue { Id = 2, Resource = "ventes", Action = "delete" },
                new Catalogue { Id = 3, Resource = "stock", Action = "view" },
                new Catalogue { Id = 4, Resource = "caisse", Action = "close" },
                // Role 10 (vendeur): sells and sees stock, explicitly not allowed to delete sales.
                new DroitRole { Id = 1, RoleId = 10, PermissionId = 1 },
                new DroitRole { Id = 2, RoleId = 10, PermissionId = 2, Granted = false },
                new DroitRole { Id = 3, RoleId = 10, PermissionId = 3 },
                new Employe { Id = 7, RoleId = 10 },
                new Employe { Id = 8, RoleId = 10 },
                new Employe { Id = 9, RoleId = null },
                // Employee 8: stock hidden, cash closing granted on top of the role.
                new DroitEmploye { Id = 1, UserId = 8, PermissionId = 3, Granted = false },
                new DroitEmploye { Id = 2, UserId = 8, PermissionId = 4, Granted = true });
            await db.SaveChangesAsync();
        }

        var reglages = new Reglages();
        // The service gets a factory rather than a context and opens the store itself.
        var securite = new SecurityService<Catalogue, DroitRole, DroitEmploye>(() => new Base(nom), new RoleDeLEmploye(), reglages);

        // Employee 7 gets create from role 10's grant.
        Assert.True(await securite.CanExecuteAsAsync(7, "ventes", "create"));
        // Resource and action match regardless of case.
        Assert.True(await securite.CanExecuteAsAsync(7, "Stock", "VIEW"));
        // The role's explicit refusal blocks delete.
        Assert.False(await securite.CanExecuteAsAsync(7, "ventes", "delete"));
        // An action granted neither by the role nor to the employee is refused.
        Assert.False(await securite.CanExecuteAsAsync(7, "caisse", "close"));
        // Employee 8's own refusal overrides role 10's grant on stock view.
        Assert.False(await securite.CanExecuteAsAsync(8, "stock", "view"));
        // Employee 8's own grant adds caisse close on top of the role.
        Assert.True(await securite.CanExecuteAsAsync(8, "caisse", "close"));
        // With no role and no grant of its own, employee 9 is refused.
        Assert.False(await securite.CanExecuteAsAsync(9, "ventes", "create"));
        // An empty action matches no catalogue entry and is refused.
        Assert.False(await securite.CanExecuteAsAsync(7, "ventes", ""));

        // An admin session passes the admin's 0 (AppCommand), not an employee's refused action.
        securite.IsAdminSession = true;
        // User 0 is allowed an action that no role grants.
        Assert.True(await securite.CanExecuteAsAsync(0, "caisse", "close"));
        // Employee 7 is still refused in an admin session; only user 0 is let through.
        Assert.False(await securite.CanExecuteAsAsync(7, "caisse", "close"));

        // Single-user mode checks nothing.
        reglages.IsMultiUserMode = false;
        // Even delete, which role 10 refuses and employee 9 was never granted, is now allowed.
        Assert.True(await securite.CanExecuteAsAsync(9, "ventes", "delete"));
    }
}
