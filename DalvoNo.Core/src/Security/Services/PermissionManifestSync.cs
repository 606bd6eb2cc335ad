/*
 * Adds a catalogue row to the SecurityPermission table for each discovered (resource, action) pair
 * not already stored there, so repeated runs insert nothing new. SyncAsync collects pairs by
 * reflection through DiscoverPermissions, while SyncFromEnumsAsync takes the cross product of two
 * enums. Both load the existing catalogue keys, compare them through PermissionKeyCache.GetKey,
 * and save the new rows with Granted false.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Entities;
using DalvoNo.Core.Security.Models;
using System.Reflection;

namespace DalvoNo.Core.Security.Services;

/// <summary>
/// Scans all loaded assemblies for ViewModels decorated with [SecureResource]
/// and auto-registers any (resource + action) pair that doesn't yet exist
/// in the SecurityPermission table (RoleName = "" = catalogue sentinel).
///
/// Two discovery modes:
///   Runtime:    [RequiredAction]-decorated properties + StandardAction enum (automatic).
///   Enum-based: every value of a resource enum paired with every value of an action enum.
///
/// Call once at startup — after DB is migrated, before UI loads:
///   await new PermissionManifestSync(dbContext).SyncAsync();
/// </summary>
public sealed class PermissionManifestSync
{
    /// <summary>
    /// The caller owns this context; it is never disposed here.
    /// </summary>
    private readonly DbContext _db;

    public PermissionManifestSync(DbContext db) => _db = db;

    // ── Runtime scan (SecureResource + RequiredAction) ─────────────────────
    public async Task SyncAsync(
        IEnumerable<Assembly>? assemblies = null,
        CancellationToken ct = default)
    {
        // By default only assemblies already loaded into the AppDomain are scanned, so an assembly
        // not yet loaded contributes nothing.
        assemblies ??= AppDomain.CurrentDomain.GetAssemblies();

        var discovered = DiscoverPermissions(assemblies);

        var existing = await _db.Set<SecurityPermission>()
            .Where(p => p.RoleName == "")
            .Select(p => new { p.Resource, p.Action })
            .ToListAsync(ct);

        var existingKeys = existing
            .Select(p => PermissionKeyCache.GetKey(p.Resource, p.Action))
            .ToHashSet();

        // Holds every distinct key from this run, existing ones included, so its count in the log
        // is the number of permissions discovered rather than rows inserted.
        var inserted = new HashSet<string>();
        var toInsert = new List<SecurityPermission>();

        foreach (var (resource, action) in discovered)
        {
            var key = PermissionKeyCache.GetKey(resource, action);
            // Two pairs that map to the same key yield a single row.
            if (!inserted.Add(key)) continue;
            if (existingKeys.Contains(key)) continue;

            toInsert.Add(new SecurityPermission
            {
                Resource = resource,
                Action   = action,
                RoleName = "",
                Granted  = false
            });
        }

        if (toInsert.Count > 0)
        {
            await _db.Set<SecurityPermission>().AddRangeAsync(toInsert, ct);
            // SaveChangesAsync commits every pending change tracked by this context, not only
            // these rows.
            await _db.SaveChangesAsync(ct);
        }

        Console.WriteLine(
            $"[PermissionManifestSync] {inserted.Count} permissions discovered. " +
            $"{toInsert.Count} new catalogue rows inserted.");
    }

    // ── Enum scan (resource enum × action enum) ────────────────────────────
    // Usage: await sync.SyncFromEnumsAsync<GlobalResource, GlobalAction>();
    public async Task SyncFromEnumsAsync<TResource, TAction>(
        CancellationToken ct = default)
        where TResource : Enum
        where TAction   : Enum
    {
        var existingKeys = (await _db.Set<SecurityPermission>()
            .Where(p => p.RoleName == "")
            .Select(p => new { p.Resource, p.Action })
            .ToListAsync(ct))
            .Select(p => PermissionKeyCache.GetKey(p.Resource, p.Action))
            .ToHashSet();

        // Pairs each resource value with each action value, so 3 resources and 4 actions give 12
        // candidates, minus keys already stored. Unlike SyncAsync, this path does no in-batch
        // deduplication and writes no log line.
        var toInsert = Enum.GetValues(typeof(TResource)).Cast<Enum>()
            .SelectMany(r => Enum.GetValues(typeof(TAction)).Cast<Enum>(),
                (r, a) => (Resource: PermissionKeyCache.GetEnumName(r),
                           Action:   PermissionKeyCache.GetEnumName(a)))
            .Where(p => !existingKeys.Contains(PermissionKeyCache.GetKey(p.Resource, p.Action)))
            .Select(p => new SecurityPermission
            {
                Resource = p.Resource,
                Action   = p.Action,
                RoleName = "",
                Granted  = false
            })
            .ToList();

        if (toInsert.Count > 0)
        {
            await _db.Set<SecurityPermission>().AddRangeAsync(toInsert, ct);
            await _db.SaveChangesAsync(ct);
        }
    }

    private static IEnumerable<(string Resource, string Action)> DiscoverPermissions(
        IEnumerable<Assembly> assemblies)
    {
        // Drops repeated tuples, such as two types sharing a resource name. The set is filled
        // eagerly and returned whole.
        var seen = new HashSet<(string, string)>();

        foreach (var asm in assemblies)
        {
            IEnumerable<Type> types;
            // An assembly whose types fail to load is skipped entirely, and none of its
            // permissions are collected.
            try   { types = asm.GetTypes(); }
            catch { continue; }

            foreach (var type in types)
            {
                var secureAttr = type.GetCustomAttribute<SecureResourceAttribute>(inherit: true);
                if (secureAttr is null) continue;

                var resource = secureAttr.ResourceName;

                var flags = BindingFlags.Public | BindingFlags.Instance
                          | BindingFlags.Static | BindingFlags.FlattenHierarchy;
                // Public instance properties are checked, and so are inherited public static ones
                // through FlattenHierarchy; non-public properties are ignored.
                foreach (var prop in type.GetProperties(flags))
                {
                    var reqAttr = prop.GetCustomAttribute<RequiredActionAttribute>(inherit: true);
                    if (reqAttr is not null)
                        seen.Add((resource, reqAttr.ActionName));
                }

                // Every secured type also gets each StandardAction value. A resource with one
                // RequiredAction named Export therefore yields that pair plus one pair per
                // StandardAction value, or fewer if a name coincides.
                foreach (StandardAction action in Enum.GetValues<StandardAction>())
                    seen.Add((resource, PermissionKeyCache.GetEnumName(action)));
            }
        }

        return seen;
    }
}
