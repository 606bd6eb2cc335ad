using DalvoNo.Core.Security.Models;

namespace DalvoNo.Core.Security.Attributes;

/// <summary>
/// Class attribute: declares the Resource name for this class.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class,
    AllowMultiple = false,
    Inherited     = true)]
public sealed class SecureResourceAttribute : Attribute
{
    /// <summary>
    /// Accepts an enum member or any object; ResourceName converts it on each read.
    /// </summary>
    public SecureResourceAttribute(object resource)
    {
        _value = resource;
        Resource = resource;
    }

    /// <summary>Permission resource key.</summary>
    public object Resource { get; }

    /// <summary>Permission resource name (enum member → string).</summary>
    public string ResourceName => _value is Enum e
        ? PermissionKeyCache.GetEnumName(e)
        : _value.ToString()!;

    private readonly object _value;
}
