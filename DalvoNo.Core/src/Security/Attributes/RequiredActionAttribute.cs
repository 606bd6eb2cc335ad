using DalvoNo.Core.Security.Models;

namespace DalvoNo.Core.Security.Attributes;

/// <summary>
/// Property attribute: specifies which operation action is required for this property.
/// Used together with SecureResourceAttribute on the containing class.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class RequiredActionAttribute : Attribute
{
    /// <summary>
    /// Accepts an enum member or any object; ActionName converts it on each read.
    /// </summary>
    public RequiredActionAttribute(object action)
    {
        _value = action;
        Action = action;
    }

    /// <summary>Permission action value.</summary>
    public object Action { get; }

    /// <summary>Permission action name (enum member → string).</summary>
    public string ActionName => _value is Enum e
        ? PermissionKeyCache.GetEnumName(e)
        : _value.ToString()!;

    private readonly object _value;
}
