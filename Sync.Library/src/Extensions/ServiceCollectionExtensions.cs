using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Sync.Library.Configuration;
using Sync.Library.Http;
using Sync.Library.Interfaces;
using Sync.Library.Models;
using Sync.Library.Services;

namespace Sync.Library.Extensions
{
    /// <summary>
    /// Extension methods for configuring the synchronization services in dependency injection.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds all synchronization library services to the dependency injection container.
        /// </summary>
        /// <param name="services">The service collection to configure.</param>
        /// <param name="configureOptions">Action to configure the sync options.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddSyncLibrary(
            this IServiceCollection services,
            Action<SyncOptions> configureOptions)
        {
            // Configure options
            services.Configure(configureOptions);

            // Register HTTP client for API
            services.AddHttpClient<ISyncApiClient, SyncApiClient>();

            // Register core sync services
            services.AddScoped<ISyncEngine, SyncEngine>();
            // The manager and engine are scoped, so each scope gets its own instances, while the
            // progress reporter is a single shared instance.
            services.AddScoped<SyncManager>();
            
            // Register progress reporter (use TryAdd - host typically registers its own)
            services.TryAddSingleton<ISyncProgressReporter, SyncProgressReporter>();

            // Register background service for automatic sync
            services.AddHostedService<SyncBackgroundService>();

            // The hosted background service is registered even when EnableAutoSync is false.
            return services;
        }

        /// <summary>
        /// Registers a specific entity type for synchronization.
        /// Useful for entities that need custom sync configuration.
        /// </summary>
        /// <typeparam name="T">The entity type to register.</typeparam>
        /// <param name="services">The service collection.</param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddSyncEntity<T>(this IServiceCollection services) where T : class
        {
            // Can be used to register entity-specific sync handlers or configurations
            return services;
        }

        /// <summary>
        /// Configures the DbContext to include sync tracking and metadata.
        /// </summary>
        /// <param name="modelBuilder">The model builder for configuring the database schema.</param>
        public static void ConfigureSyncMetadata(this ModelBuilder modelBuilder)
        {
            // A call to this method from the host's OnModelCreating is needed before the table is
            // included in the model.
            modelBuilder.Entity<SyncMetadata>(entity =>
            {
                entity.HasKey(e => e.Id);
                // The unique index allows at most one metadata row for each entity type and
                // client, so saving a second row for the same pair fails.
                entity.HasIndex(e => new { e.EntityType, e.ClientId })
                      .IsUnique();
                entity.HasIndex(e => e.LastSyncTime);
            });
        }
    }
}
