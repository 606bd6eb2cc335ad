/*
 * Tests a permission service and an audit interceptor. The permission test seeds an in-memory EF
 * Core store with catalogue entries, rights for role 10, employees and per-employee exceptions,
 * then asks the service about each employee; RoleDeLEmploye supplies each employee's role from its
 * RoleId. The audit tests build a throw-away PostgreSQL database, save through a context carrying
 * the interceptor, and poll the in-memory journal that the background writer fills until a
 * condition holds.
 */
using DalvoNo.Core.Base;
using DalvoNo.Core.Security.Entities;
using DalvoNo.Core.Security.Services;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Core.Tests;

public class SecurityServiceTests
{
    public sealed class Catalogue { public int Id { get; set; } public string Resource { get; set; } = ""; public string Action { get; set; } = ""; }
    public sealed class DroitRole { public int Id { get; set; } public int RoleId { get; set; } public int PermissionId { get; set; } public bool Granted { get; set; } = true; }
    /// <summary>
    /// UserId and Granted, set when seeding, come from the SecurityUserPermission&lt;int&gt; base.
    /// </summary>
    public sealed class DroitEmploye : SecurityUserPermission<int> { public int PermissionId { get; set; } }
    public sealed class Employe { public int Id { get; set; } public int? RoleId { get; set; } }

    /// <summary>
    /// Every context built with the same name shares one in-memory store, so the service's factory
    /// sees what the seeding context saved.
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
        /// Yields one role id or none; employee 9, whose RoleId is null, gets an empty list and so
        /// no role rights.
        /// </summary>
        public async Task<IEnumerable<int>> GetRoleIdsForUserAsync(DbContext db, int userId)
            => await db.Set<Employe>().Where(e => e.Id == userId && e.RoleId != null).Select(e => e.RoleId!.Value).ToListAsync();
    }

    private sealed class Reglages : IApplicationSettings { public bool IsMultiUserMode { get; set; } = true; }

    [Fact]
    public async Task Grants_and_refuses_by_role_and_action_with_employee_exceptions_first()
    {
        // A fresh GUID keeps this test's in-memory store apart from other tests.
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
        // The factory builds a new context over the same store on each call.
        var securite = new SecurityService<Catalogue, DroitRole, DroitEmploye>(() => new Base(nom), new RoleDeLEmploye(), reglages);

        Assert.True(await securite.CanExecuteAsAsync(7, "ventes", "create"));
        // Passes although the catalogue holds "stock"/"view", so resource and action match without
        // regard to case.
        Assert.True(await securite.CanExecuteAsAsync(7, "Stock", "VIEW"));
        // Role 10 lists permission 2 with Granted false, which refuses it.
        Assert.False(await securite.CanExecuteAsAsync(7, "ventes", "delete"));
        // Permission 4 exists in the catalogue but role 10 has no row for it, so it is refused.
        Assert.False(await securite.CanExecuteAsAsync(7, "caisse", "close"));
        // Employee 8's exception (Granted false on permission 3) outweighs the role's grant of
        // that permission.
        Assert.False(await securite.CanExecuteAsAsync(8, "stock", "view"));
        // Employee 8's own grant of permission 4 adds a right the role lacks.
        Assert.True(await securite.CanExecuteAsAsync(8, "caisse", "close"));
        // Employee 9 has no role and no exceptions, so nothing is granted.
        Assert.False(await securite.CanExecuteAsAsync(9, "ventes", "create"));
        Assert.False(await securite.CanExecuteAsAsync(7, "ventes", ""));

        // An admin session passes the admin's 0 (AppCommand), not an employee's refused action.
        securite.IsAdminSession = true;
        // With IsAdminSession set, user 0 passes an action that no role grants.
        Assert.True(await securite.CanExecuteAsAsync(0, "caisse", "close"));
        // Employee 7 is still refused while the admin session flag is on.
        Assert.False(await securite.CanExecuteAsAsync(7, "caisse", "close"));

        // Single-user mode checks nothing.
        reglages.IsMultiUserMode = false;
        // With IsMultiUserMode false, employee 9, who has no rights at all, is allowed even a
        // delete.
        Assert.True(await securite.CanExecuteAsAsync(9, "ventes", "delete"));
    }

    public sealed class Fiche { public int Id { get; set; } public string Nom { get; set; } = ""; }

    /// <summary>Where the audit writer stores its logs.</summary>
    private sealed class Journal(string nom) : DbContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder o) => o.UseInMemoryDatabase(nom);
        protected override void OnModelCreating(ModelBuilder b) => b.Entity<AuditLog>();
    }

    /// <summary>An audited context on PostgreSQL, whose identity column gives the row ids.</summary>
    private sealed class Officine(string cnx, AuditInterceptor audit) : DbContext
    {
        protected override void OnConfiguring(DbContextOptionsBuilder o) => o.UseNpgsql(cnx).AddInterceptors(audit);
        protected override void OnModelCreating(ModelBuilder b) => b.Entity<Fiche>();
    }

    /// <summary>
    /// Runs the body on a throw-away database of the server named by DALVONO_PG_CONN, audited as the
    /// program audits; the body's last argument waits for the journal to hold what it asks for.
    /// </summary>
    private static async Task AvecAuditAsync(Func<Func<Officine>, Func<Func<List<AuditLog>, bool>, Task<List<AuditLog>>>, Task> corps)
    {
        var serveur = Environment.GetEnvironmentVariable("DALVONO_PG_CONN")
            ?? "Host=localhost;Port=5432;Database=dalvono;Username=dalvono;Password=dalvono";
        // "N" formatting drops the hyphens; twelve of its characters give names such as
        // "core_audit_" followed by 12 hex digits.
        var cnx = new NpgsqlConnectionStringBuilder(serveur) { Database = "core_audit_" + Guid.NewGuid().ToString("N")[..12] }.ConnectionString;
        var journal = Guid.NewGuid().ToString();
        // This service's in-memory store is new and never seeded.
        var securite = new SecurityService<Catalogue, DroitRole, DroitEmploye>(() => new Base(Guid.NewGuid().ToString()), new RoleDeLEmploye(), new Reglages());
        // The interceptor hands its logs to the background service, which writes them to the
        // Journal store named by journal.
        var audit = new AuditInterceptor(securite, new AuditBackgroundService(() => new Journal(journal)));
        // Creates the schema before the body runs; this context is disposed right after.
        await using (var db = new Officine(cnx, audit)) await db.Database.EnsureCreatedAsync();
        try
        {
            await corps(() => new Officine(cnx, audit), async fini =>
            {
                // Reads at most 101 times, 100 ms apart, and then returns whatever logs exist so
                // that the caller's assertion reports the failure.
                for (var i = 0; ; i++)
                {
                    using var db = new Journal(journal);
                    var logs = await db.Set<AuditLog>().OrderBy(l => l.Id).ToListAsync();
                    if (fini(logs) || i == 100) return logs;
                    await Task.Delay(100);
                }
            });
        }
        finally
        {
            // Runs even when the body throws, so the database is dropped in every case.
            await using var db = new Officine(cnx, audit);
            await db.Database.EnsureDeletedAsync();
        }
    }

    [Fact]
    public Task The_audit_log_of_an_insert_names_the_id_the_database_gave_the_row() => AvecAuditAsync(async (officine, journal) =>
    {
        var fiche = new Fiche { Nom = "Doliprane 1g" };
        // fiche.Id is only known after SaveChangesAsync, when the identity column fills it.
        await using (var db = officine()) { db.Add(fiche); await db.SaveChangesAsync(); }

        // Waits for the first log, then Assert.Single requires that exactly one exists.
        var log = Assert.Single(await journal(l => l.Count > 0));
        Assert.Equal("Added", log.Action);
        Assert.Equal(fiche.Id.ToString(), log.ResourceId);
    });

    [Fact]
    public Task A_save_that_fails_leaves_no_audit_log() => AvecAuditAsync(async (officine, journal) =>
    {
        // The card was deleted at another station meanwhile: the update meets a concurrency conflict.
        await using (var db = officine())
        {
            // No row 4242 exists, so the update touches zero rows and EF Core throws
            // DbUpdateConcurrencyException.
            db.Update(new Fiche { Id = 4242, Nom = "Efferalgan" });
            await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => db.SaveChangesAsync());
        }
        // This insert's log is the marker the wait below looks for.
        await using (var db = officine()) { db.Add(new Fiche { Nom = "Doliprane 1g" }); await db.SaveChangesAsync(); }

        // Logs are written in the order they are queued, so the failed update's would come first.
        var logs = await journal(l => l.Any(x => x.Action == "Added"));
        // Exactly one log, the insert's, means the failed update wrote none.
        Assert.Equal("Added", Assert.Single(logs).Action);
    });
}
