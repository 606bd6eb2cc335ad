/*
 * Triggers syncs through ISyncEngine. The single-type SyncNowAsync overloads forward straight to
 * the engine without progress events. SyncMultipleAsync takes runtime Type objects, finds each key
 * type from its ISyncEntity<> interface and calls the generic engine method by reflection. Types
 * run one after another in array order, each failure is caught so the rest still run, and
 * CycleStarted, per-type EntityStarted and EntityCompleted, and a final CycleCompleted go to the
 * shared reporter, all marked manual.
 */
using Sync.Library.Interfaces;
using Sync.Library.Models;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;

namespace Sync.Library.Services
{
    public class SyncManager
    {
        private readonly ISyncEngine _syncEngine;
        private readonly ILogger<SyncManager> _logger;
        private readonly ISyncProgressReporter _progress;

        public SyncManager(
            ISyncEngine syncEngine,
            ILogger<SyncManager> logger,
            ISyncProgressReporter progress)
        {
            _syncEngine = syncEngine;
            _logger = logger;
            _progress = progress;
        }

        public async Task<SyncResult> SyncNowAsync<T, TKey>(DbContext dbContext) where T : class, ISyncEntity<TKey>
        {
            _logger.LogInformation("Manual sync triggered for {EntityType}", typeof(T).Name);
            return await _syncEngine.SyncEntityTypeAsync<T, TKey>(dbContext);
        }

        /// <summary>
        /// Shortcut for entities keyed by int.
        /// </summary>
        public Task<SyncResult> SyncNowAsync<T>(DbContext dbContext) where T : class, ISyncEntity<int>
        {
            return SyncNowAsync<T, int>(dbContext);
        }

        public async Task<Dictionary<Type, SyncResult>> SyncMultipleAsync(DbContext dbContext, params Type[] entityTypes)
        {
            // Keyed by Type, so a type passed twice is synced twice and only its last result is
            // kept, while completed counts both runs.
            var results = new Dictionary<Type, SyncResult>();
            var total = entityTypes.Length;
            var completed = 0;

            // An empty array still raises CycleStarted and CycleCompleted with TotalCount 0 and
            // returns an empty dictionary.
            _progress.Report(new SyncProgressEventArgs
            {
                Phase = SyncPhase.CycleStarted,
                TotalCount = total,
                IsManual = true
            });

            try
            {
                foreach (var entityType in entityTypes)
                {
                    _progress.Report(new SyncProgressEventArgs
                    {
                        Phase = SyncPhase.EntityStarted,
                        EntityType = entityType.Name,
                        CompletedCount = completed,
                        TotalCount = total,
                        IsManual = true
                    });

                    SyncResult result;
                    try
                    {
                        _logger.LogInformation("Manual sync triggered for {EntityType}", entityType.Name);
                        var keyType = ResolveKeyType(entityType);
                        // ISyncEngine declares one SyncEntityTypeAsync, so the name lookup is
                        // unambiguous; MakeGenericMethod throws when the type breaks the class and
                        // ISyncEntity<TKey> constraints, and the catch turns that into a failed
                        // result.
                        var method = typeof(ISyncEngine)
                            .GetMethod(nameof(ISyncEngine.SyncEntityTypeAsync))!
                            .MakeGenericMethod(entityType, keyType);
                        var task = (Task<SyncResult>?)method.Invoke(_syncEngine, new object[] { dbContext });
                        // A null task gives a failed result with ErrorKind left at None.
                        result = task is not null ? await task : new SyncResult { Success = false, ErrorMessage = "Sync method returned null." };
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Manual sync failed for {EntityType}", entityType.Name);
                        // Classifying the exception lets progress listeners tell connectivity
                        // failures from other errors.
                        result = new SyncResult { Success = false, ErrorMessage = ex.Message, ErrorKind = SyncErrorClassifier.Classify(ex) };
                    }

                    results[entityType] = result;
                    completed++;

                    _progress.Report(new SyncProgressEventArgs
                    {
                        Phase = SyncPhase.EntityCompleted,
                        EntityType = entityType.Name,
                        CompletedCount = completed,
                        TotalCount = total,
                        EntitiesCreated = result.EntitiesCreated,
                        EntitiesUpdated = result.EntitiesUpdated,
                        EntitiesDeleted = result.EntitiesDeleted,
                        Success = result.Success,
                        ErrorMessage = result.ErrorMessage,
                        ErrorKind = result.ErrorKind,
                        IsManual = true
                    });
                }
            }
            finally
            {
                // In finally so CycleCompleted is still sent if an exception escapes the loop, for
                // example from a ProgressChanged subscriber.
                _progress.Report(new SyncProgressEventArgs
                {
                    Phase = SyncPhase.CycleCompleted,
                    CompletedCount = completed,
                    TotalCount = total,
                    IsManual = true
                });
            }

            return results;
        }

        public Task<DateTime?> GetLastSyncTimeAsync<T>(DbContext dbContext) where T : class
        {
            return _syncEngine.GetLastSyncTimeAsync<T>(dbContext);
        }

        /// <summary>
        /// Returns the type argument of the first ISyncEntity&lt;&gt; interface found; for a class
        /// implementing ISyncEntity&lt;Guid&gt; that is Guid.
        /// </summary>
        private static Type ResolveKeyType(Type entityType)
        {
            foreach (var iface in entityType.GetInterfaces())
            {
                if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(ISyncEntity<>))
                {
                    return iface.GetGenericArguments()[0];
                }
            }
            // With no ISyncEntity<> interface int is returned, and the constraint check then
            // fails, giving a failed result for that type.
            return typeof(int);
        }
    }
}
