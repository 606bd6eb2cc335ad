using Microsoft.Extensions.DependencyInjection;
using DalvoNo.Core.Security.Interceptors;
using DalvoNo.Core.Security.Services;
using DalvoNo.Core.Security.Guards;
using DalvoNo.Core.Security.UI.Converters;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;

namespace DalvoNo.Core.Security
{
    /// <summary>
    /// Extension methods pour l'enregistrement du système de sécurité DalvoNo
    /// dans les deux types de bootstrappers supportés :
    /// <list type="bullet">
    /// <item><description><b>.NET 8 / Prism 9</b> — <see cref="UseDalvoNoSecurity{TCatalog,TRolePermission,TUserPermission}"/> sur <see cref="IContainerRegistry"/></description></item>
    /// <item><description><b>.NET Standard 2.0 / Prism 8</b> — <see cref="AddDalvoNoSecurity{TCatalog,TRolePermission,TUserPermission}"/> sur <see cref="IServiceCollection"/></description></item>
    /// </list>
    /// </summary>
    public static class SecurityBootstrapper
    {
        #region Prism 9 — IContainerRegistry (.NET 8)

        /// <summary>
        /// Enregistre tous les services de sécurité dans le conteneur IoC
        /// compatible avec Prism 9 (<see cref="IContainerRegistry"/>).
        /// </summary>
        public static IContainerRegistry UseDalvoNoSecurity<TCatalog, TRolePermission, TUserPermission>(
            this IContainerRegistry containerRegistry)
            where TCatalog : class
            where TRolePermission : class
            where TUserPermission : class
        {
            // The security service is a singleton so every screen, guard and converter shares one
            // permission state.
            containerRegistry.RegisterSingleton<ISecurityService,
                SecurityService<TCatalog, TRolePermission, TUserPermission>>();

            containerRegistry.RegisterSingleton<SecurityInterceptor>();
            // Singleton here but transient in AddDalvoNoSecurity, so the two paths differ in how
            // many instances they create.
            containerRegistry.RegisterSingleton<PermissionManifestSync>();
            containerRegistry.RegisterSingleton<RegionSecurityMonitor>();
            // Transient: Prism attaches one behaviour instance per region, so instances must not
            // be shared.
            containerRegistry.Register<SecureRegionBehavior>();

            return containerRegistry;
        }

        #endregion Prism 9 — IContainerRegistry (.NET 8)

        #region Prism 8 — IContainerProvider (.NET Standard 2.0)

        /// <summary>
        /// Initialise le système de sécurité en mode Prism 8 (<see cref="IContainerProvider"/>) :
        /// fabrique de ViewModels, commandes statiques, garde et convertisseurs de sécurité.
        /// </summary>
        public static void InitializePrism8(IContainerProvider container)
        {
            // Resolved before the factory is installed; the factory itself resolves the
            // interceptor again on each ViewModel creation.
            var interceptor = container.Resolve<SecurityInterceptor>();
            var security = container.Resolve<ISecurityService>();

            // Must run before any view asks the gateway; until then the gateway allows every
            // action.
            SecurityGateway.Initialize(container.Resolve<IIdentityVerificationService>(), security);

            ApplyViewModelFactory(container);

            // Static commands are wrapped once here; instance commands are wrapped later, per
            // ViewModel, by the factory.
            interceptor.ScanStaticCommands();

            SecurityGuard.Initialize(security);

            SecurityConverterInitializer.Initialize(security);
        }

        #endregion Prism 8 — IContainerProvider (.NET Standard 2.0)

        #region Microsoft.Extensions.DependencyInjection

        /// <summary>
        /// Variante pour les projets utilisant <see cref="IServiceCollection"/>
        /// (console, .NET 8 pur, tests unitaires).
        /// </summary>
        public static IServiceCollection AddDalvoNoSecurity<TCatalog, TRolePermission, TUserPermission>(
            this IServiceCollection services)
            where TCatalog : class
            where TRolePermission : class
            where TUserPermission : class
        {
            services.AddSingleton<ISecurityService,
                SecurityService<TCatalog, TRolePermission, TUserPermission>>();

            services.AddSingleton<SecurityInterceptor>();
            services.AddTransient<PermissionManifestSync>();
            services.AddSingleton<RegionSecurityMonitor>();
            services.AddTransient<SecureRegionBehavior>();

            return services;
        }

        #endregion Microsoft.Extensions.DependencyInjection

        #region Privé

        /// <summary>
        /// Replaces Prism's default factory, so every ViewModel located through Prism passes
        /// through the interceptor.
        /// </summary>
        private static void ApplyViewModelFactory(IContainerProvider container)
        {
            ViewModelLocationProvider.SetDefaultViewModelFactory(vmType =>
            {
                var vm = container.Resolve(vmType);

                // Interception only runs on a non-null ViewModel; a null from the container is
                // returned as is.
                if (vm is not null)
                    vm = container.Resolve<SecurityInterceptor>().Intercept(vm);

                return vm;
            });

            // AddIfMissing keeps a second call from registering the same key twice.
            container.Resolve<IRegionBehaviorFactory>().AddIfMissing(
                              "DalvoNoSecureRegionBehavior",
                              typeof(SecureRegionBehavior));
        }

        #endregion Privé
    }
}
