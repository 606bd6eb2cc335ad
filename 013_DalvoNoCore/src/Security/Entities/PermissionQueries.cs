namespace DalvoNo.Core.Security.Entities;

/// <summary>
/// EF Core queries for flattening user and role permissions.
/// </summary>
public static class PermissionQueries
{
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
