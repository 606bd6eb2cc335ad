using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Security.Models;

namespace DalvoNo.Core.Security.Entities;

/// <summary>
/// EF Core queries for flattening user and role permissions.
/// </summary>
public static class PermissionQueries
{
    /// <summary>
    /// Droits effectifs d'un utilisateur, une entrée par (Resource, Action) touché : l'exception
    /// propre à l'utilisateur l'emporte ; sinon le droit des rôles, accordé seulement si aucune
    /// ligne de rôle ne le retient (<c>Granted</c> = false). Un droit absent des deux n'a pas
    /// d'entrée, donc reste refusé.
    /// </summary>
    public static async Task<IReadOnlyList<PermissionEntry>> FlattenAsync<TCatalog, TRolePermission, TUserPermission, TRoleKey, TUserKey>(
        DbContext db,
        IEnumerable<TRoleKey> roleIds,
        TUserKey userId,
        PermissionPropertyNameMapping? names = null)
        where TCatalog : class
        where TRolePermission : class
        where TUserPermission : class
    {
        names ??= new PermissionPropertyNameMapping();
        var roles = roleIds.ToList();
        var utilisateur = new List<TUserKey> { userId };

        var lignesRoles = await db.Set<TRolePermission>().AsNoTracking()
            .Where(rp => roles.Contains(EF.Property<TRoleKey>(rp, names.RolePerm_RoleId)))
            .Select(rp => new { Id = EF.Property<int>(rp, names.RolePerm_PermId), Granted = EF.Property<bool>(rp, names.RolePerm_Granted) })
            .ToListAsync();
        var lignesUtilisateur = await db.Set<TUserPermission>().AsNoTracking()
            .Where(up => utilisateur.Contains(EF.Property<TUserKey>(up, names.UserPerm_UserId)))
            .Select(up => new { Id = EF.Property<int>(up, names.UserPerm_PermId), Granted = EF.Property<bool>(up, names.UserPerm_Granted) })
            .ToListAsync();

        var accordes = lignesRoles.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.All(l => l.Granted));
        foreach (var exception in lignesUtilisateur)
        {
            accordes[exception.Id] = exception.Granted;
        }

        var ids = accordes.Keys.ToList();
        var catalogue = await db.Set<TCatalog>().AsNoTracking()
            .Where(c => ids.Contains(EF.Property<int>(c, names.Catalog_Id)))
            .Select(c => new
            {
                Id = EF.Property<int>(c, names.Catalog_Id),
                Resource = EF.Property<string>(c, names.Catalog_Resource),
                Action = EF.Property<string>(c, names.Catalog_Action)
            })
            .ToListAsync();

        return catalogue.Select(c => new PermissionEntry(c.Resource, c.Action, accordes[c.Id])).ToList();
    }
}

/// <summary>
/// Allows customizing property names in permission models.
/// Used when a project has custom naming conventions.
/// </summary>
public class PermissionPropertyNameMapping
{
    /// <summary>
    /// Each value is a property name on the permission models; the defaults match the names the
    /// entities use.
    /// </summary>
    public string Catalog_Id         { get; set; } = "Id";
    public string Catalog_Resource   { get; set; } = "Resource";
    public string Catalog_Action     { get; set; } = "Action";
    public string RolePerm_RoleId    { get; set; } = "RoleId";
    public string RolePerm_PermId    { get; set; } = "PermissionId";
    public string RolePerm_Granted   { get; set; } = "Granted";
    public string UserPerm_UserId    { get; set; } = "UserId";
    public string UserPerm_PermId    { get; set; } = "PermissionId";
    public string UserPerm_Granted   { get; set; } = "Granted";
}
