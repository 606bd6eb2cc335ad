// Stand-in for Prism.Ioc (Prism.Core package): the container abstractions, ContainerLocator and the
// generic Register/Resolve forms. Written from DalvoNo's callers.
using Microsoft.Extensions.DependencyInjection;
using Prism.Mvvm;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
        object Resolve(Type type, params (Type Type, object Instance)[] parameters);
        object Resolve(Type type, string name);
        object Resolve(Type type, string name, params (Type Type, object Instance)[] parameters);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterInstance(Type type, object instance);
        IContainerRegistry RegisterSingleton(Type from, Type to);
        IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod);
        IContainerRegistry Register(Type from, Type to);
        IContainerRegistry Register(Type from, Type to, string name);
        IContainerRegistry Register(Type type, Func<object> factoryMethod);
        IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod);
        /// <summary>Adds registrations written for Microsoft.Extensions.DependencyInjection.</summary>
        IContainerRegistry RegisterServices(Action<IServiceCollection> registerServices);
        bool IsRegistered(Type type);
        bool IsRegistered(Type type, string name);
    }

    /// <summary>A container that both registers and resolves.</summary>
    public interface IContainerExtension : IContainerProvider, IContainerRegistry { }

    /// <summary>The application's container, reachable from anywhere once the application has set it.</summary>
    public static class ContainerLocator
    {
        static Func<IContainerExtension>? _factory;
        static IContainerExtension? _current;

        public static IContainerExtension Current => _current ??= _factory?.Invoke()!;

        public static IContainerProvider Container => Current;

        /// <summary>Sets the factory of the container; it is created on first use. Ignored once one exists.</summary>
        public static void SetContainerExtension(Func<IContainerExtension> factory)
        {
            if (_current is null) _factory = factory;
        }

        public static void ResetContainer() { _current = null; _factory = null; }
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
        public static T Resolve<T>(this IContainerProvider provider, params (Type Type, object Instance)[] parameters)
            => (T)provider.Resolve(typeof(T), parameters);
        public static T Resolve<T>(this IContainerProvider provider, string name) => (T)provider.Resolve(typeof(T), name);
    }

    public static class ContainerRegistryExtensions
    {
        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry r, T instance) => r.RegisterInstance(typeof(T), instance!);
        public static IContainerRegistry Register<T>(this IContainerRegistry r) => r.Register(typeof(T), typeof(T));
        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry r) where TTo : TFrom => r.Register(typeof(TFrom), typeof(TTo));
        public static IContainerRegistry Register<T>(this IContainerRegistry r, Func<IContainerProvider, T> factoryMethod)
            => r.Register(typeof(T), c => factoryMethod(c)!);
        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry r) => r.RegisterSingleton(typeof(T), typeof(T));
        public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry r) where TTo : TFrom
            => r.RegisterSingleton(typeof(TFrom), typeof(TTo));
        public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry r, Func<IContainerProvider, T> factoryMethod)
            => r.RegisterSingleton(typeof(T), c => factoryMethod(c)!);
        public static bool IsRegistered<T>(this IContainerRegistry r) => r.IsRegistered(typeof(T));

        /// <summary>Registers a view for region navigation under <paramref name="name"/> (default: the view's class name),
        /// and its view model.</summary>
        public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry r, string? name = null)
            => RegisterView(r, typeof(TView), typeof(TViewModel), name);

        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry r, string? name = null)
            => RegisterView(r, typeof(TView), null, name);

        /// <summary>Registers a dialog view under <paramref name="name"/> (default: the view's class name), and its view model.</summary>
        public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry r, string? name = null)
            => RegisterView(r, typeof(TView), typeof(TViewModel), name);

        /// <summary>Views are resolved as object under their name; the view model pairing goes to ViewModelLocationProvider.</summary>
        static IContainerRegistry RegisterView(IContainerRegistry r, Type view, Type? viewModel, string? name)
        {
            if (viewModel is not null) ViewModelLocationProvider.Register(view.ToString(), viewModel);
            return r.Register(typeof(object), view, name ?? view.Name);
        }
    }
}
