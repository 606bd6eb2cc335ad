using Microsoft.EntityFrameworkCore;

namespace DalvoNo.Core.Security.Entities;

/// <summary>
/// Fluent API extensions for setting up security entities in your DbContext.
/// Usage: <c>modelBuilder.ApplySecurityModel()</c>
/// </summary>
public static class SecurityModelBuilderExtensions
{
    /// <summary>Registers the SecurityPermission entity.</summary>
    public static ModelBuilder ApplySecurityModel(this ModelBuilder b)
    {
        b.Entity<SecurityPermission>(e =>
        {
            e.ToTable("SecurityPermissions");
            // One row per resource, action and role; a second row for the same triple is rejected
            // as a duplicate key.
            e.HasKey(p => new { p.Resource, p.Action, p.RoleName });
        });

        return b;
    }
}
