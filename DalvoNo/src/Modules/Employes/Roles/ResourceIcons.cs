using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalvoNo.Core.Security.Attributes;

namespace DalvoNo.Modules.Employes.Roles;

/// <summary>
/// Icône associée à chaque ressource, dérivée des VM annotées [SecureResource].
/// Chaque VM expose une AppCommand (Icon1Path/Icon2Path) : la source de vérité visuelle
/// est donc le code lui-même.
/// </summary>
public static class ResourceIcons
{
    public const string Fallback = "pack://application:,,,/Ressources/Icons/RolePermissionSidebar2.png";

    /// <summary>
    /// Dictionnaire Resource -> Icon2 (fallback Icon1), résolu au premier accès uniquement.
    /// </summary>
    private static readonly System.Lazy<Dictionary<string, string>> _map = new(Build);

    public static string Get(string resource)
    {
        // Null, blank or unmapped resources all get Fallback, so callers never receive null.
        if (string.IsNullOrWhiteSpace(resource) ||
            !_map.Value.TryGetValue(resource, out var icon))
            return Fallback;
        return string.IsNullOrWhiteSpace(icon) ? Fallback : icon;
    }

    private static Dictionary<string, string> Build()
    {
        // Case-insensitive keys, so "Marges" and "marges" resolve to the same icon.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<Type> types;
        try { types = Assembly.GetExecutingAssembly().GetTypes(); }
        catch (ReflectionTypeLoadException ex)
        {
            // Certains types peuvent ne pas se charger, garde les autres.
            types = ex.Types.Where(t => t != null)!.Cast<Type>();
        }
        catch
        {
            return map; // Aucun icône mappée plutôt que de faire planter tout le module.
        }

        foreach (var type in types)
        {
            try
            {
                var attr = type.GetCustomAttribute<SecureResourceAttribute>(true);
                if (attr == null || string.IsNullOrWhiteSpace(attr.ResourceName)) continue;
                // The first type found for a resource wins, so icon choice follows assembly type
                // order.
                if (map.ContainsKey(attr.ResourceName)) continue; // première occurrence gagne (stabilité)

                var icon = ReadIcon(type);
                // Types with no readable icon are left out, so Get falls back to Fallback for
                // them.
                if (!string.IsNullOrWhiteSpace(icon))
                    map[attr.ResourceName] = icon!;
            }
            catch
            {
                // Un type malformé (icône absente, etc.) est ignoré silencieusement.
            }
        }
        return map;
    }

    /// <summary>
    /// Tente de lire Icon2Path depuis l'AppCommand statique, puis Icon1Path ; retourne null si introuvable.
    /// </summary>
    private static string? ReadIcon(Type vmType)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;

        try
        {
            var appCommand = vmType.GetProperty("AppCommand", flags)?.GetValue(null);
            if (appCommand == null) return null;

            var cmdType = appCommand.GetType();
            var icon2 = cmdType.GetProperty("Icon2Path")?.GetValue(appCommand) as string;
            // Only a null Icon2Path falls through to Icon1Path; an empty Icon2Path is returned and
            // Get then turns it into Fallback.
            return icon2 ?? cmdType.GetProperty("Icon1Path")?.GetValue(appCommand) as string;
        }
        catch
        {
            return null;
        }
    }
}
