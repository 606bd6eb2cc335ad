/*
 * Works out which of Read, Create, Update and Delete, plus any custom actions, each security
 * resource supports. SupportedActions first looks in a per-resource cache, then in a fixed
 * override table. Otherwise it inspects one representative type, found by scanning this assembly
 * once, lazily, for EntityViewModel-derived or SecureResource-marked types. The representative's
 * base chain and its PrimaryCommand getter decide whether create, update and delete are offered.
 * Results, custom actions included, are cached by resource name, ignoring case, for the life of
 * the process.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalvoNo.Core.Security.Attributes;

namespace DalvoNo.Modules.Employes.Roles
{
    /// <summary>
    /// Capacités par écran : pour chaque ressource, quelles actions sont pertinentes.
    /// </summary>
    public static class ScreenCapabilities
    {
        private static readonly string[] Cud = { "Create", "Update", "Delete" };
        private static readonly ConcurrentDictionary<string, HashSet<string>> _cache =
            new ConcurrentDictionary<string, HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Surcharges explicites clé → actions (priorité sur les capacités déduites du type).</summary>
        private static readonly Dictionary<string, string[]> Overrides = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["JournalVentes"]      = new[] { "Read", "Create" },
            ["PrincipleParapharmacie"] = new[] { "Read", "Create" },
            ["JournalAchats"]      = new[] { "Read" },
            ["JournalVenteChifa"]  = new[] { "Read", "Delete" },
        };

        /// <summary>Type représentatif de chaque ressource, choisi au meilleur score.</summary>
        private static readonly System.Lazy<Dictionary<string, System.Type>> Representatives =
            new System.Lazy<Dictionary<string, System.Type>>(() =>
            {
                // Keeps the highest-scoring type for each resource. A later type replaces the
                // current one only on a strictly higher score, so on a tie the first type
                // enumerated stays.
                var meilleurs = new Dictionary<string, (System.Type Type, int Score)>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var type in SafeTypes(typeof(ScreenCapabilities).Assembly))
                {
                    if (type.IsAbstract || type.IsInterface) continue;
                    bool evm = IsEntityViewModelDerived(type);
                    bool secure;
                    // Reading the attribute can throw for types whose dependencies fail to load.
                    // Such types are skipped rather than aborting the whole scan.
                    try { secure = type.GetCustomAttribute<SecureResourceAttribute>(false) != null; }
                    catch { continue; }
                    if (!evm && !secure) continue;

                    var ressource = CrudCommandSecurity.ResolveResource(type);
                    if (string.IsNullOrWhiteSpace(ressource)) continue;

                    int score = Score(type, evm);
                    if (!meilleurs.TryGetValue(ressource, out var actuel) || score > actuel.Score)
                        meilleurs[ressource] = (type, score);
                }
                return meilleurs.ToDictionary(kv => kv.Key, kv => kv.Value.Type, System.StringComparer.OrdinalIgnoreCase);
            });

        public static HashSet<string> SupportedActions(string resource)
        {
            // A blank resource gets a fresh all-actions set, which is never cached.
            if (string.IsNullOrWhiteSpace(resource)) return All();      // jamais de blocage faux
            if (_cache.TryGetValue(resource, out var hit)) return hit;

            HashSet<string> set;
            if (Overrides.TryGetValue(resource, out var ov)) set = new HashSet<string>(ov, System.StringComparer.OrdinalIgnoreCase);
            else set = ActionsFor(Representatives.Value.TryGetValue(resource, out var t) ? t : null);

            // Custom actions are added to both override and inferred sets, so an override listing
            // only Read still gains them.
            foreach (var custom in CustomPermissionActions.Actions(resource)) set.Add(custom);

            _cache[resource] = set;
            return set;
        }

        private static HashSet<string> All() => new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        { "Read", "Create", "Update", "Delete" };

        /// <summary>
        /// Example: an EntityViewModel-derived, non-journal type whose PrimaryCommand passes
        /// IsReadOnlyDirect yields only Read. The same type with a setter on PrimaryCommand yields
        /// all four actions.
        /// </summary>
        private static HashSet<string> ActionsFor(System.Type repType)
        {
            var set = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Read" };
            if (repType == null)
            {
                // Type inconnu : toutes les actions restent proposées.
                set.UnionWith(Cud);
                return set;
            }

            // Écran sans EntityViewModel dérivée : lecture seule.
            if (!IsEntityViewModelDerived(repType)) return set;

            if (CrudCommandSecurity.IsEntityJournal(repType)) { set.UnionWith(Cud); return set; }
            if (!IsReadOnlyDirect(repType))                   { set.UnionWith(Cud); }
            return set;
        }

        private static int Score(System.Type t, bool evm)
        {
            // Example: FactureLigneViewModel scores 0, and an EntityViewModel-derived
            // JournalVentesViewModel scores 4. Any other EntityViewModel scores 3, and an
            // attribute-only type scores 2. A 0-score type still wins when it is the only
            // candidate for its resource.
            if (t.Name.IndexOf("Ligne", System.StringComparison.OrdinalIgnoreCase) >= 0) return 0;
            if (evm && t.Name.IndexOf("Journal", System.StringComparison.OrdinalIgnoreCase) >= 0) return 4;
            return evm ? 3 : 2;
        }

        private static bool IsEntityViewModelDerived(System.Type t)
        {
            // Matches on the name prefix of the generic definition, so any generic base at any
            // depth whose name starts with EntityViewModel counts.
            for (var cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
                if (cur.IsGenericType && cur.GetGenericTypeDefinition().Name.StartsWith("EntityViewModel", System.StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Vrai si la première <c>PrimaryCommand</c> publique déclarée dans la hiérarchie
        /// n'a ni setter ni champ de stockage auto, et que son getter rend toujours null.</summary>
        private static bool IsReadOnlyDirect(System.Type t)
        {
            for (var cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
            {
                var prim = cur.GetProperty("PrimaryCommand", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (prim == null) continue;
                // Only the nearest declaring type is judged. A writable property, or one with an
                // auto-property storage field, is not read-only, and the loop stops there.
                bool jamaisAffecte = cur.GetField("<PrimaryCommand>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly) == null;
                if (prim.CanWrite || !jamaisAffecte) return false;
                return RendToujoursNull(prim.GetMethod);
            }
            return false;
        }

        /// <summary>Vrai si le corps IL du getter se réduit exactement à <c>ldnull ; ret</c>.
        /// Aucun corps → faux.</summary>
        private static bool RendToujoursNull(System.Reflection.MethodInfo getter)
        {
            try
            {
                // A getter with no IL body gives null and so false. Any reflection exception also
                // means false.
                var il = getter?.GetMethodBody()?.GetILAsByteArray();
                return il != null && il.Length == 2 && il[0] == 0x14 && il[1] == 0x2A;
            }
            catch { return false; }
        }

        private static IEnumerable<System.Type> SafeTypes(System.Reflection.Assembly asm)
        {
            // On a partial load failure the types that did load are still scanned. Any other
            // failure gives an empty list, which sends every non-override resource down the
            // unknown-type path.
            try { return asm.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch { return System.Array.Empty<System.Type>(); }
        }
    }
}
