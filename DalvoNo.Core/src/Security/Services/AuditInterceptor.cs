using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Base;

namespace DalvoNo.Core.Security.Services;

/// <summary>
/// EF Core interceptor that handles audit timestamps and pushes to background queue.
/// Zero database round-trips for the log itself — non-blocking.
/// </summary>
public sealed class AuditInterceptor : SaveChangesInterceptor
{
    private readonly ISecurityService _security;
    private readonly AuditBackgroundService _audit;

    public AuditInterceptor(ISecurityService security, AuditBackgroundService audit)
    {
        _security = security;
        _audit = audit;
    }

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData, InterceptionResult<int> result)
    {
        ProcessEntries(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        ProcessEntries(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void ProcessEntries(DbContext? context)
    {
        if (context == null) return;

        // One timestamp and one user id are shared by every entry in this save, so all stamps and
        // logs from a single SaveChanges match exactly.
        var now = DateTime.Now;
        int? userId = _security.CurrentUserId;

        // AuditLog entries are skipped so that saving queued logs through an intercepted context
        // does not enqueue further logs.
        foreach (var entry in context.ChangeTracker.Entries())
        {
            // Skip non-modified entities and AuditLog entities
            if (entry.Entity is AuditLog ||
                entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
                continue;

            if (entry.Entity is IAuditable auditable)
            {
                // Created fields are set only on insert. Modified fields are set on every change,
                // including deletes.
                if (entry.State == EntityState.Added)
                {
                    auditable.CreatedAt = now;
                    auditable.CreatedBy = userId;
                }
                auditable.LastModifiedAt = now;
                auditable.LastModifiedBy = userId;
            }

            // Push to background writer regardless of route
            _audit.Enqueue(new AuditLog
            {
                SessionUserId = userId,
                Action = entry.State.ToString(),
                Resource = entry.Entity.GetType().Name,
                ResourceId = GetResourceId(entry),
                Timestamp = now
            });
        }
    }

    private static string GetResourceId(EntityEntry entry)
    {
        // Common pattern: look for a property named "Id"
        if (entry.Metadata.FindProperty("Id") != null)
            return entry.Property("Id").CurrentValue?.ToString() ?? string.Empty;

        // Composite key or if there's a key in the Metadata..
        var key = entry.Metadata.FindPrimaryKey();
        if (key == null) return string.Empty;

        // Composite keys are joined in key order, e.g. (3, 7) gives "3,7". A null part becomes an
        // empty slot.
        return string.Join(",", key.Properties.Select(p => entry.Property(p.Name).CurrentValue?.ToString()));
    }
}
