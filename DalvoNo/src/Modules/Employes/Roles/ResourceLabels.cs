using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DalvoNo.Core.Security.Attributes;

namespace DalvoNo.Modules.Employes.Roles;

/// <summary>
/// Libellé métier d'une ressource (clé [SecureResource] du code) pour affichage admin.
/// Source de vérité : AppCommand.Caption / ToolTip déclarés dans les VM elles-mêmes.
/// Repli : Prettify() améliore la lisibilité des ressources non trouvées.
/// </summary>
public static class ResourceLabels
{
    private static readonly System.Lazy<Dictionary<string, string>> _map = new(Build);

    public static string Get(string resource)
    {
        // Null or blank input is returned unchanged rather than prettified.
        if (string.IsNullOrWhiteSpace(resource)) return resource;
        // Unknown resources still get a readable label, e.g. "TotauxVentes" becomes "Totaux
        // Ventes".
        return _map.Value.TryGetValue(resource, out var label) ? label : Prettify(resource);
    }

    /// <summary>Indique si la ressource est explicitement connue (code annoté ou surcharge métier).</summary>
    public static bool IsKnown(string resource)
        => !string.IsNullOrWhiteSpace(resource) && _map.Value.ContainsKey(resource);

    /// <summary>
    /// Libellé d'une action pour une ressource donnée : le libellé propre à l'écran s'il existe,
    /// sinon repli sur le verbe générique.
    /// </summary>
    public static string Action(string resource, string action)
        => CustomPermissionActions.Label(resource, action) ?? Action(action);

    /// <summary>Libellé d'une action générique (Read/Create/Update/Delete) en français.</summary>
    public static string Action(string action)
        => (action ?? string.Empty).ToLowerInvariant() switch
        {
            "read" => "Accès",
            "create" => "Ajouter",
            "update" => "Modifier",
            "delete" => "Supprimer",
            "print" => "Imprimer",
            "export" => "Exporter",
            _ => action
        };

    private static Dictionary<string, string> Build()
    {
        // Surcharges métier prioritaires sur les Captions des VM.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Marges"] = "Marges & bénéfices",
            ["RemiseFournisseur"] = "Remise fournisseur",
            ["TotauxEntrees"] = "Totaux des entrées (HT, TTC, net…)",
            ["TotauxSorties"] = "Totaux des sorties (ventes, factures…)",
        };

        IEnumerable<Type> types;
        try { types = Assembly.GetExecutingAssembly().GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null)!.Cast<Type>(); }
        catch { return map; }

        foreach (var type in types)
        {
            try
            {
                var attr = type.GetCustomAttribute<SecureResourceAttribute>(true);
                if (attr == null || string.IsNullOrWhiteSpace(attr.ResourceName)) continue;
                // The overrides seeded above win over any VM Caption for the same resource name.
                if (map.ContainsKey(attr.ResourceName)) continue; // surcharge métier prioritaire

                var caption = ReadCaption(type);
                // A type with neither Caption nor ToolTip still gets an entry, the prettified
                // name, so IsKnown is true for every annotated resource.
                map[attr.ResourceName] = !string.IsNullOrWhiteSpace(caption) ? caption!.Trim() : Prettify(attr.ResourceName);
            }
            catch
            {
                // Type malformé ignoré : Prettify() prend le relais au moment de l'affichage.
            }
        }
        return map;
    }

    /// <summary>
    /// Lit AppCommand.Caption (priorité) puis AppCommand.ToolTip via réflexion — même contrat
    /// défensif que <see cref="ResourceIcons"/> : jamais d'exception hors du chemin d'exécution.
    /// </summary>
    private static string? ReadCaption(Type vmType)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
        try
        {
            var appCommand = vmType.GetProperty("AppCommand", flags)?.GetValue(null);
            if (appCommand == null) return null;

            var cmdType = appCommand.GetType();
            var caption = cmdType.GetProperty("Caption")?.GetValue(appCommand) as string;
            // A blank Caption defers to ToolTip, which may itself be null.
            if (!string.IsNullOrWhiteSpace(caption)) return caption;
            return cmdType.GetProperty("ToolTip")?.GetValue(appCommand) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sépare les mots composés d'un nom de ressource en camelCase ("PurchasingReception" ->
    /// "Purchasing Reception"), en gardant les sigles groupés ("ABCReception" -> "ABC Reception").
    /// </summary>
    private static string Prettify(string resource)
    {
        if (string.IsNullOrWhiteSpace(resource)) return resource;
        // First pass splits at a lowercase letter or digit followed by an uppercase one:
        // "PurchasingReception" gives "Purchasing Reception".
        var split = Regex.Replace(resource, @"([a-z0-9])([A-Z])", "$1 $2");
        // Second pass splits an acronym from the next word: "ABCReception" gives "ABC Reception",
        // keeping "ABC" whole.
        return Regex.Replace(split, @"([A-Z]+)([A-Z][a-z])", "$1 $2");
    }
}
