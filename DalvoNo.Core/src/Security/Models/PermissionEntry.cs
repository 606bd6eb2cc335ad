using System.Collections.Concurrent;
using static DalvoNo.Core.Security.Models.PermissionKeyCache;

namespace DalvoNo.Core.Security.Models;

/// <summary>
/// Represents a single permission entry. Immutable.
/// </summary>
/// <param name="Resource">The resource value.</param>
/// <param name="Action">The action value.</param>
/// <param name="Granted">Whether access is granted or explicitly denied.</param>
public sealed record PermissionEntry(string Resource, string Action, bool Granted)
{
    /// <summary>Combined key for dictionary lookups. Cached to avoid re-computation.</summary>
    public string Key => GetKey(Resource, Action);
}

/// <summary>
/// Caches permission keys to avoid re-computing strings for the same combinations.
/// Since PermissionEntry instances are typically constant, this significantly reduces 
/// string allocations during startup and navigation.
/// </summary>
public static class PermissionKeyCache
{
    /// <summary>
    /// Keys are cached per (resource, action) pair, so every distinct combination ever looked up
    /// stays in memory for the process lifetime. Repeated lookups return the same string instance.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, string), string> _keyCache = new();
    private static readonly ConcurrentDictionary<Enum, string> _enumNameCache = new();

    /// <summary>Fast retrieval of Enum to String representation without Reflection on repeat calls.</summary>
    public static string GetEnumName(Enum value) =>
        _enumNameCache.GetOrAdd(value, v => Enum.GetName(v.GetType(), v) ?? v.ToString());
   
     /// <summary>
     /// Builds "resource:action", e.g. ("User", "Create") gives "User:Create". The colon is also
     /// the split point used by the single-string CanExecute overload.
     /// </summary>
     public static string GetKey(string resource, string action) =>
        _keyCache.GetOrAdd((resource, action), t => t.Item1 + ":" + t.Item2);

    /// <summary>Allocates keys only if they aren't already cached. Converts Enums safely.</summary>
    public static string GetKey(object resource, object action)
    {
        // Enums go through the name cache so the key uses the member name. Any other object uses
        // ToString(), and a null argument throws here.
        string rStr = resource is Enum re ? GetEnumName(re) : resource.ToString()!;
        string aStr = action is Enum ae ? GetEnumName(ae) : action.ToString()!;
        return GetKey(rStr, aStr);
    }
}
