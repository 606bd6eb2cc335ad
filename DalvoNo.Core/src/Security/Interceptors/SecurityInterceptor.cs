using System.Collections.Concurrent;
using System.Reflection;
using System.Windows.Input;
using DalvoNo.Core.Security.Attributes;
using DalvoNo.Core.Security.Commands;
using DalvoNo.Core.Security.Services;

namespace DalvoNo.Core.Security.Interceptors
{
    // ── Cache des métadonnées par type de ViewModel ───────────────────────────

    /// <summary>
    /// Métadonnées de sécurité de niveau classe : la ressource et les propriétés commandes protégées.
    /// </summary>
    internal sealed record ViewModelSecurityMeta(
        string? ResourceName,
        IReadOnlyList<CommandPropertyMeta> CommandProperties);

    /// <summary>
    /// Métadonnées d'une propriété commande individuelle.
    /// </summary>
    internal sealed record CommandPropertyMeta(
        PropertyInfo Property,
        string ActionName,
        bool CanWrite,
        bool IsStatic);

    // ── SecurityInterceptor ───────────────────────────────────────────────────

    /// <summary>
    /// Intercepteur de sécurité transparent pour Prism.
    /// <para>
    /// Branchez <see cref="Intercept"/> sur <c>ViewModelLocationProvider.SetDefaultViewModelFactory</c>
    /// pour que chaque ViewModel créé soit automatiquement enveloppé avec ses commandes sécurisées.
    /// </para>
    /// </summary>
    public sealed class SecurityInterceptor
    {
        /// <summary>
        /// Wraps ViewModel command properties in SecureCommandDecorator based on [SecureResource]
        /// and [RequiredAction] attributes.
        /// </summary>
        private readonly ISecurityService _security;

        // Cache thread-safe : type → métadonnées (calculé une seule fois par type)
        private static readonly ConcurrentDictionary<Type, ViewModelSecurityMeta> _metaCache = new();

        public SecurityInterceptor(ISecurityService security)
        {
            _security = security;
        }

        /// <summary>
        /// Retourne le ViewModel avec ses propriétés <c>ICommand</c> enveloppées par
        /// <see cref="SecureCommandDecorator"/>.
        /// </summary>
        public object Intercept(object? viewModel)
        {
            // Null passes through unchanged despite the non-nullable return type.
            if (viewModel is null) return viewModel!;

            var meta = GetOrBuildMeta(viewModel.GetType());
            if (meta.ResourceName == null) return viewModel; // pas d'attribut [SecureResource]

            foreach (var cmdMeta in meta.CommandProperties)
            {
                // Static commands are handled by ScanStaticCommands; read-only properties cannot
                // be replaced.
                if (cmdMeta.IsStatic || !cmdMeta.CanWrite) continue;

                var existingValue = cmdMeta.Property.GetValue(viewModel);
                // Skipping an existing decorator keeps a second Intercept call from wrapping
                // twice.
                if (existingValue is null or SecureCommandDecorator) continue;

                if (existingValue is ICommand existingCommand)
                {
                    var decorator = new SecureCommandDecorator(
                        existingCommand, meta.ResourceName, cmdMeta.ActionName, _security);

                    // Replaces the property value itself, so bindings made earlier still hold the
                    // undecorated command until notified.
                    cmdMeta.Property.SetValue(viewModel, decorator);

                    // Notifier le binding pour re-évaluer IsEnabled / IsVisible
                    if (viewModel is System.ComponentModel.INotifyPropertyChanged notify)
                        RaisePropertyChanged(notify, cmdMeta.Property.Name);
                }
            }

            return viewModel;
        }

        /// <summary>
        /// Scanne les assemblies à la recherche de classes annotées avec <see cref="SecureResourceAttribute"/>
        /// et sécurise leurs propriétés commandes statiques.
        /// </summary>
        public void ScanStaticCommands(IEnumerable<Assembly>? assemblies = null)
        {
            // Defaults to assemblies already loaded; assemblies loaded later are not scanned.
            assemblies ??= AppDomain.CurrentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                IEnumerable<Type> types;
                // GetTypes can throw, for example ReflectionTypeLoadException; such an assembly is
                // skipped entirely.
                try { types = assembly.GetTypes(); }
                catch { continue; } // assembly non scannable

                foreach (var type in types)
                {
                    // Every type of every assembly gets a cache entry, including those without the
                    // attribute.
                    var meta = GetOrBuildMeta(type);
                    if (meta.ResourceName == null) continue;

                    foreach (var cmdMeta in meta.CommandProperties)
                    {
                        if (!cmdMeta.IsStatic || !cmdMeta.CanWrite) continue;

                        var existing = cmdMeta.Property.GetValue(null);
                        if (existing is null or SecureCommandDecorator) continue;

                        if (existing is ICommand existingCommand)
                        {
                            var decorator = new SecureCommandDecorator(
                                existingCommand, meta.ResourceName, cmdMeta.ActionName, _security);
                            cmdMeta.Property.SetValue(null, decorator);
                        }
                    }
                }
            }
        }

        // ── Privé ─────────────────────────────────────────────────────────────

        private static ViewModelSecurityMeta GetOrBuildMeta(Type vmType)
            => _metaCache.GetOrAdd(vmType, BuildMeta);

        /// <summary>
        /// Built once per type via the cache; a null ResourceName marks a type with nothing to
        /// secure.
        /// </summary>
        private static ViewModelSecurityMeta BuildMeta(Type vmType)
        {
            // Résolution polymorphe : remonter la hiérarchie si l'attribut est hérité
            var resourceAttr = GetInheritedAttribute<SecureResourceAttribute>(vmType);

            if (resourceAttr is null)
                return new ViewModelSecurityMeta(null, Array.Empty<CommandPropertyMeta>());

            var resourceName = resourceAttr.ResourceName;
            var commandProps = new List<CommandPropertyMeta>();

            const BindingFlags bindingFlags =
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy;

            // FlattenHierarchy adds inherited public static properties; inherited instance ones
            // come through the Instance flag.
            foreach (var prop in vmType.GetProperties(bindingFlags))
            {
                var requiredAction = prop.GetCustomAttribute<RequiredActionAttribute>(inherit: true);
                if (requiredAction is null) continue;
                if (!typeof(ICommand).IsAssignableFrom(prop.PropertyType)) continue;

                // GetSetMethod without arguments only returns a public setter, so private setters
                // count as not writable.
                bool canWrite = prop.CanWrite && prop.GetSetMethod() != null;
                // Static-ness is read from the setter, else the getter, else assumed instance.
                bool isStatic = prop.GetSetMethod()?.IsStatic ?? prop.GetGetMethod()?.IsStatic ?? false;

                commandProps.Add(new CommandPropertyMeta(
                    prop, requiredAction.ActionName, canWrite, isStatic));
            }

            return new ViewModelSecurityMeta(resourceName, commandProps.AsReadOnly());
        }

        private static T? GetInheritedAttribute<T>(Type type) where T : Attribute
        {
            // Walks base types and stops at the first declaration, so the most derived
            // [SecureResource] wins.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType!)
            {
                if (t.GetCustomAttribute<T>(inherit: false) is T attr) return attr;
            }
            return null;
        }

        private static readonly ConcurrentDictionary<Type, MethodInfo?> _raiseMethodCache = new();

        private static void RaisePropertyChanged(System.ComponentModel.INotifyPropertyChanged vm, string propertyName)
        {
            var type = vm.GetType();
            // Looks up a RaisePropertyChanged(string) method, else OnPropertyChanged(string),
            // cached per type; if neither exists no notification is sent.
            var method = _raiseMethodCache.GetOrAdd(type, t =>
                t.GetMethod("RaisePropertyChanged",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, new[] { typeof(string) }, null)
                ?? t.GetMethod("OnPropertyChanged",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, new[] { typeof(string) }, null));
            method?.Invoke(vm, new object[] { propertyName });
        }

        /// <summary>
        /// Retourne la sécurité associée à une instance de commande si elle est une décoration DalvoNo.
        /// </summary>
        public static (string? Resource, string? Action) GetCommandSecurity(ICommand command) =>
            command is SecureCommandDecorator s ? (s.Resource, s.Action) : (null, null);
    }
}
