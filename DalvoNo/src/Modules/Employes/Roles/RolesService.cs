using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using DalvoNo.Models;

namespace DalvoNo.Modules.Employes.Roles;

/// <summary>
/// CRUD des rôles. Les opérations multi-tables (suppression, clonage, application
/// de matrice, exceptions) tournent dans une transaction lorsque le fournisseur la gère (PostgreSQL en
/// production), afin de préserver les invariants métier ; sur le fournisseur mémoire des tests,
/// elles s'exécutent sans transaction.
/// </summary>
public sealed class RolesService
{
    private readonly Func<DbContext> _contextFactory;

    public RolesService(Func<DbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Le <c>(Resource, Action)</c> d'un droit relève-t-il du catalogue visible ?
    /// <para>
    /// Une ressource inconnue ou une action non supportée est masquée. Les libellés et supports
    /// proviennent de <see cref="ResourceLabels"/> et <see cref="ScreenCapabilities"/>.
    /// </para>
    /// </summary>
    public static bool EstVisible(string resource, string action) =>
        ResourceLabels.IsKnown(resource) && ScreenCapabilities.SupportedActions(resource).Contains(action);

    // ------------------------------------------------------------------ lecture

    /// <summary>
    /// Identifiants des droits accordés d'un rôle.
    /// </summary>
    public async Task<HashSet<int>> PermissionsAccordeesAsync(int roleId)
    {
        using var db = _contextFactory();
        var ids = await db.Set<RolePermissionSet>().AsNoTracking()
            .Where(rp => rp.RoleId == roleId && rp.Granted)
            .Select(rp => rp.PermissionId)
            .ToListAsync();
        // Returns an empty set when the role has no granted rights.
        return ids.ToHashSet();
    }

    /// <summary>
    /// Droits accordés de <b>chaque</b> rôle en <b>une seule</b> requête, groupés par rôle.
    /// </summary>
    public async Task<Dictionary<int, HashSet<int>>> PermissionsParRoleAsync()
    {
        using var db = _contextFactory();
        var lignes = await db.Set<RolePermissionSet>().AsNoTracking()
            .Where(rp => rp.Granted)
            .Select(rp => new { rp.RoleId, rp.PermissionId })
            .ToListAsync();
        // A role with no granted rights does not appear in the dictionary, so callers must handle
        // a missing key.
        return lignes.GroupBy(l => l.RoleId)
            .ToDictionary(g => g.Key, g => g.Select(l => l.PermissionId).ToHashSet());
    }

    /// <summary>
    /// Résumé de chaque rôle : nombre d'employés et nombre de permissions visibles distinctes,
    /// en quatre requêtes.
    /// </summary>
    public async Task<Dictionary<int, ResumeRole>> ResumesAsync()
    {
        using var db = _contextFactory();
        var catalogue = await db.Set<PermissionCatalogSet>().AsNoTracking()
            .Select(c => new { c.Id, c.Resource, c.Action }).ToListAsync();
        // Visibility is filtered in memory on the loaded catalogue, because it relies on the label
        // and capability lookups.
        var visibles = catalogue.Where(c => EstVisible(c.Resource, c.Action)).Select(c => c.Id)
            .ToHashSet();

        var effectifs = await db.Set<EmployeSet>().AsNoTracking()
            .GroupBy(e => e.RoleId)
            .Select(g => new { RoleId = g.Key, Nb = g.Count() })
            .ToListAsync();

        var droits = await db.Set<RolePermissionSet>().AsNoTracking()
            .Where(rp => rp.Granted)
            .Select(rp => new { rp.RoleId, rp.PermissionId })
            .ToListAsync();

        var roles = await db.Set<RoleSet>().AsNoTracking()
            .Select(r => r.Id)
            .ToListAsync();

        // A role with no employees gets 0. Distinct keeps duplicate permission rows from being
        // counted twice. Permission rows whose role is not in RoleSet are not reported.
        return roles.ToDictionary(id => id, id => new ResumeRole(
            effectifs.FirstOrDefault(e => e.RoleId == id)?.Nb ?? 0,
            droits.Where(d => d.RoleId == id && visibles.Contains(d.PermissionId))
                  .Select(d => d.PermissionId).Distinct().Count()));
    }

    /// <summary>Nombre d'employés actuellement affectés à un rôle.</summary>
    public async Task<int> NbEmployesAsync(int roleId)
    {
        using var db = _contextFactory();
        return await db.Set<EmployeSet>().AsNoTracking().CountAsync(e => e.RoleId == roleId);
    }

    /// <summary>Un autre rôle porte-t-il déjà ce nom (insensible à la casse et aux espaces) ?</summary>
    public bool NomDejaPris(string nom, int saufRoleId)
    {
        // A blank name never counts as taken.
        if (string.IsNullOrWhiteSpace(nom)) return false;
        var cherche = nom.Trim().ToLower();
        using var db = _contextFactory();
        // The stored name is lowered but not trimmed, while the search value is both trimmed and
        // lowered.
        return db.Set<RoleSet>().AsNoTracking().Any(r => r.Id != saufRoleId && r.Nom.ToLower() == cherche);
    }

    /// <summary>
    /// Exceptions d'un employé pour l'éditeur, <b>en une requête</b> : pour chaque droit,
    /// explicitement <b>accordé</b> (<c>Granted</c> = true) ou explicitement <b>refusé</b>
    /// (<c>Granted</c> = false).
    /// </summary>
    public async Task<Dictionary<int, bool>> ExceptionsAsync(int employeId)
    {
        using var db = _contextFactory();
        var exceptions = await db.Set<EmployeePermission>().AsNoTracking()
            .Where(p => p.UserId == employeId)
            .OrderBy(p => p.Id)
            .Select(p => new { p.PermissionId, p.Granted })
            .ToListAsync();
        var grantees = new Dictionary<int, bool>();
        // Rows are read in Id order. If several rows share a permission, the one with the highest
        // Id sets the value.
        foreach (var e in exceptions) grantees[e.PermissionId] = e.Granted;
        return grantees;
    }

    // ------------------------------------------------------------------ persistance

    /// <summary>
    /// Identifiants du catalogue correspondant aux droits d'origine des vendeuses
    /// (<c>PermissionCatalogSeeder.DroitsVendeur</c>).
    /// </summary>
    public async Task<HashSet<int>> MatriceOrigineVendeurAsync()
    {
        using var db = _contextFactory();
        var catalogue = await db.Set<PermissionCatalogSet>().AsNoTracking().ToListAsync();
        return PermissionCatalogSeeder.Identifiants(catalogue, PermissionCatalogSeeder.DroitsVendeur);
    }

    /// <summary>
    /// Écrit la matrice demandée pour un rôle en diff minimal : établit les manquants, retire les
    /// accordés qui ne sont plus demandés, laisse tels quels les communs déjà accordés. Un couple
    /// déjà présent avec <c>Granted = false</c> mais demandé est <b>basculé</b> à <c>true</c>,
    /// jamais doublonné. Retourne le nombre de lignes basculées, établies ou retirées.
    /// </summary>
    public async Task<int> AppliquerMatriceAsync(int roleId, IEnumerable<int> souhaitees)
    {
        // The input is enumerated only once, and duplicate ids collapse, so no pair is added
        // twice.
        var cible = souhaitees.ToHashSet();
        using var db = _contextFactory();
        // The transaction is disposed on exit. An exception before the commit leaves the database
        // unchanged where transactions are supported.
        await using var transaction = await DemarrerAsync(db);

        var existants = await db.Set<RolePermissionSet>()
            .Where(rp => rp.RoleId == roleId).ToListAsync();
        var actuelsAccordes = existants.Where(rp => rp.Granted)
            .Select(rp => rp.PermissionId).ToHashSet();
        var presents = existants.Select(rp => rp.PermissionId).ToHashSet();

        // With existing rows {1 granted, 2 refused, 3 granted} and a target of {1, 2, 4}: 2 is
        // toggled, 4 is established and 3 is removed, so the method returns 3. Permission 1 is
        // left untouched.
        var aBasculer = cible.Where(id => presents.Contains(id) && !actuelsAccordes.Contains(id)).ToList();
        var aEtablir = cible.Where(id => !presents.Contains(id)).ToList();
        var aRetirer = actuelsAccordes.Where(id => !cible.Contains(id)).ToList();

        // Bascule à Granted=true sur la ligne existante, jamais de Remove+Add ni de doublon.
        foreach (var id in aBasculer)
            existants.First(rp => rp.PermissionId == id).Granted = true;
        db.Set<RolePermissionSet>().AddRange(aEtablir.Select(id =>
            new RolePermissionSet { RoleId = roleId, PermissionId = id, Granted = true }));
        foreach (var id in aRetirer)
            db.Set<RolePermissionSet>().Remove(
                existants.First(rp => rp.PermissionId == id && rp.Granted));

        await db.SaveChangesAsync();
        if (transaction is not null) await transaction.CommitAsync();
        return aBasculer.Count + aEtablir.Count + aRetirer.Count;
    }

    /// <summary>
    /// Clone un rôle : copie des couples accordés dans un nouveau rôle au nom proposé unique
    /// (<c>« X (copie) »</c>, puis suffixe numéroté), atomiquement.
    /// </summary>
    public async Task<(RoleSet Copie, int Permissions)> ClonerAsync(int sourceId)
    {
        using var db = _contextFactory();
        await using var transaction = await DemarrerAsync(db);

        var source = await db.Set<RoleSet>().AsNoTracking()
                             .FirstOrDefaultAsync(r => r.Id == sourceId)
                     ?? throw new InvalidOperationException("Ce rôle n'existe plus — rechargez la liste.");

        var existants = (await db.Set<RoleSet>().AsNoTracking().Select(r => r.Nom).ToListAsync())
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var nom = source.Nom + " (copie)";
        // Names are compared case-insensitively. If "Caisse (copie)" is taken, the next try is
        // "Caisse (copie 2)", then "Caisse (copie 3)", and so on. The number starts at 2 because
        // the bare "(copie)" counts as the first.
        for (int n = 2; existants.Contains(nom); n++) nom = $"{source.Nom} (copie {n})";

        // The copy is never a default role and carries no Code, so it can always be deleted later.
        var copie = new RoleSet { Nom = nom, Description = source.Description, EstParDefaut = false, Code = null };
        db.Add(copie);
        // This first save assigns the copy's Id. It runs inside the transaction, so if the second
        // save fails, disposing the uncommitted transaction also drops the new role row.
        await db.SaveChangesAsync();   // l'Id est nécessaire aux lignes du clone

        // Seuls les couples accordés du rôle source sont recopiés.
        var permissions = await db.Set<RolePermissionSet>().AsNoTracking()
            .Where(rp => rp.RoleId == sourceId && rp.Granted)
            .Select(rp => rp.PermissionId)
            .ToListAsync();
        // Distinct keeps a source that holds duplicate pairs from producing duplicate rows in the
        // copy.
        var aPoser = permissions.Distinct().ToList();
        db.AddRange(aPoser.Select(id => new RolePermissionSet
            { RoleId = copie.Id, PermissionId = id, Granted = true }));
        await db.SaveChangesAsync();

        if (transaction is not null) await transaction.CommitAsync();
        return (copie, aPoser.Count);
    }

    /// <summary>
    /// Supprime un rôle en <b>une</b> transaction : refuse les rôles par défaut et
    /// <c>Code</c> renseigné ; déplace chaque employé affecté vers « aucun rôle » ; supprime les
    /// droits du rôle. Retourne le nombre d'employés déplacés.
    /// </summary>
    public async Task<int> SupprimerAsync(int roleId)
    {
        using var db = _contextFactory();
        await using var transaction = await DemarrerAsync(db);

        var role = await db.Set<RoleSet>().FirstOrDefaultAsync(r => r.Id == roleId);
        // An already deleted role is not an error: nothing is moved and 0 is returned.
        if (role is null) return 0;
        // The check runs before any change. The exception leaves the transaction uncommitted, so
        // nothing is written.
        if (role.EstParDefaut || !string.IsNullOrEmpty(role.Code))
            throw new InvalidOperationException($"« {role.Nom} » est un rôle livré avec l'application : il ne peut pas être supprimé.");

        var employes = await db.Set<EmployeSet>().Where(e => e.RoleId == roleId).ToListAsync();
        // Employees keep their row but lose the role. This is saved in the same SaveChanges as the
        // role deletion, so no employee is left pointing at a removed role.
        foreach (var e in employes) e.RoleId = null;

        var droits = await db.Set<RolePermissionSet>().Where(rp => rp.RoleId == roleId).ToListAsync();
        db.RemoveRange(droits);
        // The role's permission rows are removed together with the role, so none remain referring
        // to it.
        db.Remove(role);

        await db.SaveChangesAsync();
        if (transaction is not null) await transaction.CommitAsync();
        return employes.Count;
    }

    /// <summary>
    /// Applique les exceptions d'un employé en une transaction : retire ses
    /// <c>EmployeePermission</c> qui ne sont plus demandées, met à jour la valeur <c>Granted</c> des autres et
    /// ajoute les nouvelles avec la valeur <c>Granted</c> demandée.
    /// </summary>
    public async Task AppliquerExceptionsAsync(int employeId, IReadOnlyDictionary<int, bool> souhaitees)
    {
        using var db = _contextFactory();
        await using var transaction = await DemarrerAsync(db);

        var existantes = await db.Set<EmployeePermission>()
            .Where(p => p.UserId == employeId)
            .ToListAsync();
        // This holds every existing permission id. Any of these that are still requested are
        // not re-added; their Granted value is updated in place.
        var gardees = existantes.Select(p => p.PermissionId).ToHashSet();
        db.Set<EmployeePermission>().RemoveRange(
            existantes.Where(p => !souhaitees.ContainsKey(p.PermissionId)));
        foreach (var p in existantes.Where(p => souhaitees.ContainsKey(p.PermissionId)))
            p.Granted = souhaitees[p.PermissionId];
        // Only permissions with no existing row for this employee are inserted, each with its
        // requested Granted value.
        db.Set<EmployeePermission>().AddRange(souhaitees
            .Where(kv => !gardees.Contains(kv.Key))
            .Select(kv => new EmployeePermission { UserId = employeId, PermissionId = kv.Key, Granted = kv.Value }));
        await db.SaveChangesAsync();
        if (transaction is not null) await transaction.CommitAsync();
    }

    /// <summary>
    /// Returns null on non-relational providers such as the in-memory test provider. Callers commit
    /// only when the result is non-null, so the same code runs both ways.
    /// </summary>
    private static async Task<IDbContextTransaction?> DemarrerAsync(DbContext db) =>
        db.Database.IsRelational() ? await db.Database.BeginTransactionAsync() : null;
}
