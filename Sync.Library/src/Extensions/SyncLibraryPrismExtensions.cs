using Prism.Ioc;
using Microsoft.Extensions.DependencyInjection;
using Sync.Library.Configuration;
using Sync.Library.Http;
using Sync.Library.Interfaces;
using Sync.Library.Services;

namespace Sync.Library.Extensions
{
    /// <summary>
    /// Differs from AddSyncLibrary: the engine and manager are singletons here, and the background
    /// service is registered as a plain singleton rather than as a hosted service, so nothing
    /// starts it automatically.
    /// </summary>
    public static class SyncLibraryPrismExtensions
    {
        /// <summary>
        /// Registers SyncLibrary services with Prism's ContainerRegistry.
        /// Use this when your host application uses Prism for dependency injection.
        /// </summary>
        /// <param name="containerRegistry">Prism container registry.</param>
        /// <param name="configureOptions">Action to configure sync options.</param>
        /// <returns>The container registry for chaining.</returns>
        public static IContainerRegistry RegisterSyncLibrary(
            this IContainerRegistry containerRegistry,
            Action<SyncOptions> configureOptions)
        {
            // Options and the typed HttpClient go through the Microsoft container bridge because
            // they rely on IOptions and the HTTP client factory.
            containerRegistry.RegisterServices(services =>
            {
                services.Configure(configureOptions);
                services.AddHttpClient<ISyncApiClient, SyncApiClient>();
            });

            containerRegistry.RegisterSingleton<ISyncEngine, SyncEngine>();
            containerRegistry.RegisterSingleton<SyncManager>();
            containerRegistry.RegisterSingleton<SyncBackgroundService>();
            // Registered unconditionally, replacing any earlier registration, unlike the TryAdd
            // used with IServiceCollection.
            containerRegistry.RegisterSingleton<ISyncProgressReporter, SyncProgressReporter>();

            return containerRegistry;
        }
    }
}
