/*
 * Turns permission entries into two case-insensitive sets of "resource:action" keys and answers
 * whether a pair is allowed. A denial beats a grant for the same key, and a key found in neither
 * set is refused.
 */
namespace DalvoNo.Core.Security.Models;

/// <summary>
/// Set of granted and denied permission keys. Explicit denials take precedence.
/// </summary>
public sealed class PermissionSet
{
    private readonly HashSet<string> _granted;
    private readonly HashSet<string> _denied;

    public PermissionSet(IEnumerable<PermissionEntry> entries)
    {
        // Ignoring case lets "User:Create" match "user:create".
        _granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            if (entry.Granted)
                _granted.Add(entry.Key);
            else
                _denied.Add(entry.Key);
        }
    }

    public bool IsGranted(string resource, string action)
    {
        string key = PermissionKeyCache.GetKey(resource, action);
        // Denial is checked first, so a key that is both granted and denied yields false.
        if (_denied.Contains(key)) return false;
        if (_granted.Contains(key)) return true;
        return false;
    }

    public bool IsGranted(object resource, object action)
    {
        // Enum values become their declared name, so an enum member Create matches the string
        // "Create".
        string rStr = resource is Enum re ? PermissionKeyCache.GetEnumName(re) : resource.ToString()!;
        string aStr = action is Enum ae ? PermissionKeyCache.GetEnumName(ae) : action.ToString()!;
        return IsGranted(rStr, aStr);
    }
}
