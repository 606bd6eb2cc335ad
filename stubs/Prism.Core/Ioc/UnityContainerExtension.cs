// Stand-in for Prism.Unity's container extension (Prism.Unity package): the Prism container over Unity 5.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Unity;
using Unity.Lifetime;
using Unity.Resolution;

namespace Prism.Unity
{
    /// <summary>IContainerExtension over a UnityContainer; registrations may still be added after resolving.</summary>
    public class UnityContainerExtension : IContainerExtension
    {
        public IUnityContainer Instance { get; }

        public UnityContainerExtension() : this(new UnityContainer()) { }

        public UnityContainerExtension(IUnityContainer container)
        {
            Instance = container;
            Instance.RegisterInstance<IContainerExtension>(this);
            Instance.RegisterInstance<IContainerProvider>(this);
            Instance.RegisterInstance<IContainerRegistry>(this);
        }

        /// <summary>
        /// Failures from every Resolve overload come out as Unity's own exceptions in this stub,
        /// whereas Prism's UnityContainerExtension wraps them in ContainerResolutionException.
        /// </summary>
        public object Resolve(Type type) => Instance.Resolve(type);
        public object Resolve(Type type, params (Type Type, object Instance)[] parameters) => Resolve(type, null!, parameters);
        public object Resolve(Type type, string name) => Instance.Resolve(type, name);
        public object Resolve(Type type, string name, params (Type Type, object Instance)[] parameters)
            => Instance.Resolve(type, name, parameters.Select(p => (ResolverOverride)new DependencyOverride(p.Type, p.Instance)).ToArray());

        public IContainerRegistry RegisterInstance(Type type, object instance) { Instance.RegisterInstance(type, instance); return this; }
        public IContainerRegistry RegisterSingleton(Type from, Type to) { Instance.RegisterSingleton(from, to); return this; }
        public IContainerRegistry RegisterSingleton(Type type, Func<IContainerProvider, object> factoryMethod)
        { Instance.RegisterFactory(type, _ => factoryMethod(this), FactoryLifetime.Singleton); return this; }
        public IContainerRegistry Register(Type from, Type to) { Instance.RegisterType(from, to); return this; }
        public IContainerRegistry Register(Type from, Type to, string name) { Instance.RegisterType(from, to, name); return this; }
        public IContainerRegistry Register(Type type, Func<object> factoryMethod) { Instance.RegisterFactory(type, _ => factoryMethod()); return this; }
        public IContainerRegistry Register(Type type, Func<IContainerProvider, object> factoryMethod)
        { Instance.RegisterFactory(type, _ => factoryMethod(this)); return this; }

        public IContainerRegistry RegisterServices(Action<IServiceCollection> registerServices)
        {
            var services = new ServiceCollection();
            registerServices(services);
            global::Unity.Microsoft.DependencyInjection.ServiceProviderExtensions.BuildServiceProvider(services, Instance);
            return this;
        }

        public bool IsRegistered(Type type) => Instance.IsRegistered(type);
        public bool IsRegistered(Type type, string name) => Instance.IsRegistered(type, name);
    }
}
