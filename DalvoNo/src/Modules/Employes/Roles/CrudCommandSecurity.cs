using System.Reflection;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Modules.Stock;

namespace DalvoNo.Modules.Employes.Roles;

/// <summary>Ce que la sécurité des commandes CRUD sait d'un type d'écran.</summary>
public static class CrudCommandSecurity
{
    /// <summary>La ressource d'un écran : celle de son <see cref="SecureResourceAttribute"/> (héritée), sinon null.</summary>
    public static string? ResolveResource(Type type)
        => type.GetCustomAttribute<SecureResourceAttribute>(inherit: true)?.ResourceName;

    /// <summary>Vrai pour un journal d'entités (<see cref="EntityJournal{T}"/>, à toute profondeur).</summary>
    public static bool IsEntityJournal(Type type)
    {
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(EntityJournal<>)) return true;
        return false;
    }
}
