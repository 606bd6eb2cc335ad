/*
 * Checks the role service against a real database fixture. A role and three catalogue permissions
 * are seeded straight through a context, and their generated Ids drive every later call. The
 * service then writes the role's permission matrix and reads it back, checks the role's name
 * against existing ones and clones the role. It finally stores per-employee overrides on top of
 * the role. The helper saves an employee before its working days, because those rows need the
 * employee's Id.
 */
using DalvoNo.Models;
using DalvoNo.Modules.Employes.Roles;

namespace People.Tests;

/// <summary>
/// Droits de l'employé et matrice des rôles.
/// </summary>
public class RolesTests : IClassFixture<PgDatabase>
{
    private readonly PgDatabase _db;
    public RolesTests(PgDatabase db) => _db = db;

    /// <summary>
    /// The first save assigns employe.Id, which each JourTravailSet needs as its foreign key before
    /// it is added. With no days given, the second save writes nothing.
    /// </summary>
    private async Task<EmployeSet> EmployeAsync(bool bloquerHorsHoraires, params JourTravailSet[] semaine)
    {
        await using var ctx = _db.Contexte();
        var employe = new EmployeSet { Nom = "HADDAD", Prenom = "Amine", Actif = true, BloquerPinHorsHoraires = bloquerHorsHoraires };
        ctx.Add(employe);
        await ctx.SaveChangesAsync();
        foreach (var j in semaine) { j.EmployeSetId = employe.Id; ctx.Add(j); }
        await ctx.SaveChangesAsync();
        return employe;
    }

    [Fact]
    public async Task Role_matrix_and_employee_exceptions_are_stored_as_given()
    {
        var roles = new RolesService(_db.Fabrique);
        int roleId;
        int[] droits;
        await using (var ctx = _db.Contexte())
        {
            // The random suffixes keep role names and permission actions distinct across tests
            // that share the same database fixture.
            var role = new RoleSet { Nom = "Préparateur " + Guid.NewGuid().ToString("N")[..6], Description = "" };
            ctx.Add(role);
            var catalogue = Enumerable.Range(0, 3).Select(i => new PermissionCatalogSet { Resource = "Clients", Action = "A" + i + Guid.NewGuid().ToString("N")[..4] }).ToList();
            ctx.AddRange(catalogue);
            await ctx.SaveChangesAsync();
            roleId = role.Id;
            droits = catalogue.Select(c => c.Id).ToArray();
        }

        // Only two of the three permissions are granted. droits[2] stays outside the matrix, so
        // the later override on it adds a right the role does not give.
        await roles.AppliquerMatriceAsync(roleId, [droits[0], droits[1]]);
        Assert.Equal(new HashSet<int> { droits[0], droits[1] }, await roles.PermissionsAccordeesAsync(roleId));
        // Passing the role's own stored name with 0 as the second argument must report the name as
        // taken.
        Assert.True(roles.NomDejaPris((await _db.Contexte().Set<RoleSet>().FindAsync(roleId))!.Nom, 0));
        // The clone reports the two granted permissions as copied, and it gets no Code of its own.
        var (copie, copiees) = await roles.ClonerAsync(roleId);
        Assert.Equal(2, copiees);
        Assert.Null(copie.Code);

        var employe = await EmployeAsync(false);
        // Overrides map a permission Id to granted or withheld. false on droits[1] withdraws a
        // right the role grants, and true on droits[2] adds one the role lacks.
        await roles.AppliquerExceptionsAsync(employe.Id, new Dictionary<int, bool> { [droits[1]] = false, [droits[2]] = true });
        Assert.Equal(new Dictionary<int, bool> { [droits[1]] = false, [droits[2]] = true }, await roles.ExceptionsAsync(employe.Id));

        // A right taken back is stored as taken back, not left granted.
        await roles.AppliquerExceptionsAsync(employe.Id, new Dictionary<int, bool> { [droits[1]] = false, [droits[2]] = false });
        Assert.Equal(new Dictionary<int, bool> { [droits[1]] = false, [droits[2]] = false }, await roles.ExceptionsAsync(employe.Id));
    }
}
