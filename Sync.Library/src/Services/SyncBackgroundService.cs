/*
 * Runs a hosted loop that, when auto-sync is enabled, waits five seconds and then repeatedly syncs
 * each registered entity type, sleeping the configured interval between cycles. Types are added
 * through RegisterEntityType. Each cycle opens a DI scope, obtains an ISyncEngine and a DbContext,
 * and calls the engine's generic per-type method through reflection, using the key type found by
 * ResolveKeyType. Progress events bracket every cycle and every entity type, and sync exceptions
 * are logged and reported instead of ending the loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sync.Library.Configuration;
using Sync.Library.Interfaces;
using Sync.Library.Models;

namespace Sync.Library.Services;

/// <summary>Hosted service that runs periodic synchronization for registered entity types.</summary>
public class SyncBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly SyncOptions _options;
    private readonly ILogger<SyncBackgroundService> _logger;
    /// <summary>
    /// Types are synced in registration order, and duplicates are filtered out on registration.
    /// </summary>
    private readonly List<Type> _entityTypes = [];
    private readonly ISyncProgressReporter _progress;

    public SyncBackgroundService(
        IServiceProvider serviceProvider,
        IOptions<SyncOptions> options,
        ILogger<SyncBackgroundService> logger,
        ISyncProgressReporter progress)
    {
        _serviceProvider = serviceProvider;
        _options = options.Value;
        _logger = logger;
        _progress = progress;
    }

    public void RegisterEntityType<T>() where T : class
    {
        var t = typeof(T);
        // Registering the same type twice is a no-op, so a type is synced at most once per cycle.
        if (!_entityTypes.Contains(t))
        {
            _entityTypes.Add(t);
            _logger.LogInformation("Registered entity type {EntityType} for synchronization", t.Name);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When auto-sync is disabled, ExecuteAsync returns at once and no cycle ever runs, even if
        // types are registered.
        if (!_options.EnableAutoSync)
        {
            _logger.LogInformation("Auto-sync is disabled. Background service will not run.");
            return;
        }

        _logger.LogInformation("Sync background service started. Interval: {Interval} seconds",
            _options.SyncIntervalSeconds);

        // Initial delay to let the app fully start
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Catching here keeps one failed cycle from stopping the service, and the next cycle
            // runs after the normal interval.
            try
            {
                await PerformSyncAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during background sync");
            }

            // The interval counts from the end of a cycle, so with SyncIntervalSeconds of 30 and a
            // 10-second cycle, cycles start about 40 seconds apart. A cancelled token makes this
            // delay throw OperationCanceledException, which leaves the method.
            await Task.Delay(TimeSpan.FromSeconds(_options.SyncIntervalSeconds), stoppingToken);
        }

        _logger.LogInformation("Sync background service stopped");
    }

    private async Task PerformSyncAsync(CancellationToken cancellationToken)
    {
        if (_entityTypes.Count == 0)
        {
            _logger.LogDebug("No entity types registered for synchronization");
            return;
        }

        // A new scope per cycle gives fresh scoped services, which are released when the scope is
        // disposed at the end of the method.
        using var scope = _serviceProvider.CreateScope();
        var syncEngine = scope.ServiceProvider.GetRequiredService<ISyncEngine>();
        // A factory is preferred when registered. A context it creates is owned here and disposed
        // in the finally block, while a context resolved from the scope is left to the scope.
        var dbContextFactory = scope.ServiceProvider.GetService<IDbContextFactory<DbContext>>();
        var dbContext = dbContextFactory != null
            ? await dbContextFactory.CreateDbContextAsync(cancellationToken)
            : scope.ServiceProvider.GetRequiredService<DbContext>();

        // Total is fixed at the registered count, so a cancelled cycle can end with CompletedCount
        // below TotalCount.
        var total = _entityTypes.Count;
        var completed = 0;

        _progress.Report(new SyncProgressEventArgs { Phase = SyncPhase.CycleStarted, TotalCount = total });

        try
        {
            _logger.LogDebug("Starting sync cycle for {Count} entity types", total);

            foreach (var entityType in _entityTypes)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                _progress.Report(new SyncProgressEventArgs
                {
                    Phase = SyncPhase.EntityStarted,
                    EntityType = entityType.Name,
                    CompletedCount = completed,
                    TotalCount = total
                });

                SyncResult? result = null;
                try
                {
                    // KeyType is resolved from the ISyncEntity<TKey> interface via reflection.
                    var keyType = ResolveKeyType(entityType);
                    // The engine method is generic over entity and key, so it is closed at
                    // runtime. For example, an Order type implementing ISyncEntity<Guid> yields
                    // SyncEntityTypeAsync<Order, Guid>, called with the context as its only
                    // argument.
                    var method = typeof(ISyncEngine).GetMethod(nameof(ISyncEngine.SyncEntityTypeAsync))!
                        .MakeGenericMethod(entityType, keyType);
                    // An exception thrown synchronously by the invoked method arrives wrapped in
                    // TargetInvocationException, so the catch below sees the wrapper.
                    var task = (Task<SyncResult>?)method.Invoke(syncEngine, [dbContext]);
                    // If no task comes back, result stays null and the completion event reports a
                    // failure with zero counts through the null defaults.
                    if (task != null)
                    {
                        result = await task;

                        if (result.Success)
                            _logger.LogDebug("Synced {EntityType}: {Created} created, {Updated} updated, {Deleted} deleted",
                                entityType.Name, result.EntitiesCreated, result.EntitiesUpdated, result.EntitiesDeleted);
                        else
                            _logger.LogWarning("Sync failed for {EntityType}: {Error}",
                                entityType.Name, result.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error syncing entity type {EntityType}", entityType.Name);
                    // Turning the exception into a failed result lets the EntityCompleted event
                    // still fire and the loop go on to the next type.
                    result = new SyncResult { Success = false, ErrorMessage = ex.Message, ErrorKind = SyncErrorClassifier.Classify(ex) };
                }

                // The count advances for failed types as well as successful ones.
                completed++;

                _progress.Report(new SyncProgressEventArgs
                {
                    Phase = SyncPhase.EntityCompleted,
                    EntityType = entityType.Name,
                    CompletedCount = completed,
                    TotalCount = total,
                    EntitiesCreated = result?.EntitiesCreated ?? 0,
                    EntitiesUpdated = result?.EntitiesUpdated ?? 0,
                    EntitiesDeleted = result?.EntitiesDeleted ?? 0,
                    Success = result?.Success ?? false,
                    ErrorMessage = result?.ErrorMessage,
                    ErrorKind = result?.ErrorKind ?? SyncErrorKind.None
                });
            }

            _logger.LogDebug("Sync cycle completed");
        }
        finally
        {
            // Being in finally, CycleCompleted is reported even when the cycle ends by exception,
            // so each CycleStarted is paired with it.
            _progress.Report(new SyncProgressEventArgs
            {
                Phase = SyncPhase.CycleCompleted,
                CompletedCount = completed,
                TotalCount = total
            });

            if (dbContextFactory != null)
                await dbContext.DisposeAsync();
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping sync background service...");
        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Extracts TKey from the ISyncEntity&lt;TKey&gt; interface implemented by the entity type.
    /// Falls back to int if no specific implementation is found.
    /// </summary>
    private static Type ResolveKeyType(Type entityType)
    {
        foreach (var iface in entityType.GetInterfaces())
        {
            // The first matching ISyncEntity<> interface wins, and a type with none is synced with
            // an int key.
            if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(ISyncEntity<>))
                return iface.GetGenericArguments()[0];
        }
        return typeof(int);
    }
}
