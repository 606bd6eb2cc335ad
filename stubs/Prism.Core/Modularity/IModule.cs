// Stand-in for Prism.Modularity (Prism.Core package): IModule, and the catalogue the application fills.
using Prism.Ioc;

namespace Prism.Modularity
{
    public interface IModule
    {
        /// <summary>Optional: most DalvoNo modules register nothing.</summary>
        void RegisterTypes(IContainerRegistry containerRegistry) { }

        void OnInitialized(IContainerProvider containerProvider);
    }

    public interface IModuleCatalog
    {
        IEnumerable<Type> Modules { get; }
        IModuleCatalog AddModule(Type moduleType);
    }

    /// <summary>The module types, in the order they were added (and are initialized).</summary>
    public class ModuleCatalog : IModuleCatalog
    {
        readonly List<Type> _modules = new();
        public IEnumerable<Type> Modules => _modules;

        public IModuleCatalog AddModule(Type moduleType)
        {
            if (!typeof(IModule).IsAssignableFrom(moduleType))
                throw new ArgumentException($"{moduleType} does not implement IModule.", nameof(moduleType));
            if (!_modules.Contains(moduleType)) _modules.Add(moduleType);
            return this;
        }

        /// <summary>Builds each module through the container, calls every RegisterTypes, then every OnInitialized.</summary>
        public void Initialize(IContainerExtension container)
        {
            var modules = _modules.Select(t => (IModule)container.Resolve(t)).ToList();
            foreach (var m in modules) m.RegisterTypes(container);
            foreach (var m in modules) m.OnInitialized(container);
        }
    }

    public static class ModuleCatalogExtensions
    {
        public static IModuleCatalog AddModule<T>(this IModuleCatalog catalog) where T : IModule => catalog.AddModule(typeof(T));
    }
}
