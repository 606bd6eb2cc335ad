using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Sync.Library.Configuration;
using Sync.Library.Interfaces;
using Sync.Library.Models;

namespace Sync.Library.Services;

/// <summary>
/// Pulls changes for one entity type page by page, merges them into the given context and advances
/// that type's watermark only when every row landed; transient network failures are retried up to
/// four attempts in total.
/// </summary>
public class SyncEngine : ISyncEngine
{
    private readonly ISyncApiClient _apiClient;
    private readonly SyncOptions _options;
    private readonly ILogger<SyncEngine> _logger;

    // SQLSTATE 23503 = foreign_key_violation (PostgreSQL).
    private const string PgFkViolationState = "23503";

    public SyncEngine(
        ISyncApiClient apiClient,
        IOptions<SyncOptions> options,
        ILogger<SyncEngine> logger)
    {
        _apiClient = apiClient;
        _options = options.Value;
        _logger = logger;
    }

    public Task<SyncResult> SyncEntityTypeAsync<T, TKey>(DbContext dbContext) 
        where T : class, ISyncEntity<TKey> =>
        SyncEntityTypeAsync<T, TKey>(dbContext, 1);

    /// <summary>
    /// tentative is the 1-based attempt number; the transient-retry filter stops at 4, so a fourth
    /// transient failure falls through to the general handler and is reported as a failure.
    /// </summary>
    private async Task<SyncResult> SyncEntityTypeAsync<T, TKey>(DbContext dbContext, int tentative)
        where T : class, ISyncEntity<TKey>
    {
        var result = new SyncResult
        {
            SyncTimestamp = DateTime.UtcNow
        };

        // Drop any tracked state left over from the previous cycle.
        dbContext.ChangeTracker.Clear();

        try
        {
            // Get last sync time
            var lastSyncTime = await GetLastSyncTimeAsync<T>(dbContext);
            
            var request = new SyncRequest<T, TKey>
            {
                ClientId = _options.ClientId,
                LastSyncTime = lastSyncTime,
                BatchSize = _options.BatchSize,
                IncludeDeleted = _options.IncludeDeleted
            };

            // Dépendances FK de la lignée non encore parvenues (parent absent à l'arrivée) : on réessaie au cycle suivant.
            int deferredTotal = 0;
            // Horloge serveur : premier repère exploitable, sert de base au watermark.
            DateTime? horlogeServeur = null;

            bool hasMore;
            do
            {
                var response = await _apiClient.GetChangesAsync<T, TKey>(request);
                
                if (!response.Success)
                {
                    result.Success = false;
                    result.ErrorMessage = response.ErrorMessage;
                    result.ErrorKind = SyncErrorKind.Other;
                    return result;
                }

                // Only the first page's server clock is kept, so the watermark reflects when the
                // pull started rather than when it ended, and changes made on the server during
                // paging are fetched again next cycle.
                horlogeServeur ??= response.ServerDateUtc;

                foreach (var change in response.Changes)
                {
                    if (change.Entity is null && change.ChangeType != ChangeType.Deleted)
                    {
                        _logger.LogWarning("Received null entity for {EntityId}", change.EntityId);
                        continue;
                    }

                    await ApplyChangeAsync(dbContext, change, result);
                }

                // Flush this page; rows rejected on a missing FK parent are detached and counted as deferred.
                deferredTotal += await SaveBatchWithFkFallbackAsync(dbContext);

                hasMore = response.HasMoreChanges;
                
                // Update request for next page
                request.LastSyncTime = response.ServerTimestamp;
                request.LastEntityIdCursor = response.LastEntityIdCursor;

                if (_options.EnableDetailedLogging)
                {
                    _logger.LogInformation(
                        "Synced batch: {Created} created, {Updated} updated, {Deleted} deleted. More: {HasMore}",
                        result.EntitiesCreated,
                        result.EntitiesUpdated,
                        result.EntitiesDeleted,
                        hasMore);
                }

            } while (hasMore);

            // Avance le watermark du type uniquement si rien n'a été reporté — sinon on retentera au cycle suivant.
            // Il avance jusqu'à l'horloge du serveur (moins un recouvrement d'horloge) plutôt qu'à l'horloge du poste local.
            if (deferredTotal == 0)
            {
                // Rows with an equal or older version are skipped by ApplyChangeAsync, so
                // re-fetching inside the overlap window is harmless.
                await UpdateLastSyncTimeAsync<T>(dbContext, CalculerWatermark(horlogeServeur, result.SyncTimestamp, _options.WatermarkOverlap));
            }
            else
            {
                _logger.LogWarning(
                    "Holding {EntityType} watermark — {Deferred} row(s) deferred on missing FK parents; will re-fetch next cycle.",
                    typeof(T).Name,
                    deferredTotal);
            }

            result.Success = true;

            _logger.LogInformation(
                "Sync completed for {EntityType}: {Created} created, {Updated} updated, {Deleted} deleted, {Deferred} deferred",
                typeof(T).Name,
                result.EntitiesCreated,
                result.EntitiesUpdated,
                result.EntitiesDeleted,
                deferredTotal);
        }
        catch (Exception ex) when (tentative < 4 && EstTransitoire(ex))
        {
            // Une coupure réseau passagère ne doit plus faire planter le tour → on efface l'état du traceur
            // puis on retente avec un recul progressif (500 ms, 1 s, 1,5 s). Le watermark n'est jamais avancé avant
            // une fusion complète, donc la lignée est redemandée intacte.
            dbContext.ChangeTracker.Clear();
            // Backoff grows linearly: attempt 1 waits 500 ms, 2 waits 1000 ms, 3 waits 1500 ms
            // before attempts 2, 3 and 4.
            var delai = TimeSpan.FromMilliseconds(500 * tentative);
            _logger.LogWarning(ex,
                "Sync transitoire pour {EntityType} (tentative {Tentative}/{Max}) — nouvelle tentative dans {Delai:0} ms.",
                typeof(T).Name, tentative, 4, delai.TotalMilliseconds);
            await Task.Delay(delai);
            // The retry restarts from the stored watermark, which was not moved, so pages already
            // saved in the failed attempt are fetched again and skipped or re-applied by version.
            return await SyncEntityTypeAsync<T, TKey>(dbContext, tentative + 1);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sync failed for {EntityType}", typeof(T).Name);
            result.Success = false;
            result.ErrorMessage = ex.Message;
            // Per-page saves already committed stay in the database; only the watermark is left
            // behind.
            result.ErrorKind = SyncErrorClassifier.Classify(ex);
            // Drop the tainted tracked state from the just-failed batch so the
            // next cycle's reads (FindAsync, queries) see the database truth,
            // not the polluted ChangeTracker from this cycle.
            dbContext.ChangeTracker.Clear();
        }

        return result;
    }

    /// <summary>
    /// Watermark de fin de cycle : l'horloge DU SERVEUR, diminuée de SyncOptions.WatermarkOverlap de recouvrement
    /// par précaution, et non l'horloge du poste local. Repli : début de cycle local si la réponse serveur ne porte
    /// pas d'horloge.
    /// </summary>
    internal static DateTime CalculerWatermark(DateTime? horlogeServeurUtc, DateTime debutClientUtc, TimeSpan recouvrement)
    {
        // Example: server clock 12:00:00 with a 2-minute overlap gives 11:58:00; a negative
        // overlap is treated as zero so the watermark never moves ahead of the reference.
        var reference = horlogeServeurUtc ?? debutClientUtc;
        if (recouvrement < TimeSpan.Zero)
            recouvrement = TimeSpan.Zero;

        // SpecifyKind only relabels the Kind; an unspecified server value is assumed to already be
        // UTC and is not converted.
        return DateTime.SpecifyKind(reference - recouvrement, DateTimeKind.Utc);
    }

    /// <summary>
    /// Une erreur réseau ou de canal — hôte injoignable, coupure en cours d'échange, délai expiré — est passagère et
    /// mérite d'être retentée ; une erreur de persistance locale (base pleine, violation de contrainte…) ne l'est pas.
    /// On remonte par la chaîne d'exceptions internes.
    /// </summary>
    private static bool EstTransitoire(Exception ex)
    {
        // Wrapped exceptions count too, so an HttpRequestException hidden inside another exception
        // still triggers a retry.
        for (var actuelle = ex; actuelle is not null; actuelle = actuelle.InnerException)
        {
            if (actuelle is System.Net.Http.HttpRequestException
                or System.Net.Sockets.SocketException
                or TaskCanceledException
                or TimeoutException
                or IOException)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Détecte une erreur de clé étrangère en remontant la chaîne d'exceptions internes.
    /// </summary>
    private static bool EstViolationCleEtrangere(Exception? ex)
    {
        for (var courant = ex; courant is not null; courant = courant.InnerException)
        {
            // A SqlException counts only when its error number is 547 (constraint conflict, SQL Server).
            if (courant.GetType().Name == "SqlException"
                && courant.GetType().GetProperty("Number")?.GetValue(courant) is int numero && numero == 547)
                return true;

            if (courant is System.Data.Common.DbException dbException && dbException.SqlState == PgFkViolationState)
                return true;
        }
        return false;
    }

    /// <summary>
    /// SaveChangesAsync defers FK validation to the database, so a tracked child pointing at a
    /// parent that is missing on this site blows the page up with a FK violation.
    /// The failing entries are detached and the rest of the batch is saved; the detached rows are
    /// then replayed one by one, and those still failing on a missing parent are deferred to the
    /// next cycle. Returns the number of deferred rows.
    /// </summary>
    private async Task<int> SaveBatchWithFkFallbackAsync(DbContext dbContext)
    {
        var quarantaine = new List<(object Entity, EntityState Etat)>();

        // Each failure detaches only the entries EF reports for that statement, then retries the
        // rest; the loop ends when a save succeeds or nothing tracked remains.
        while (true)
        {
            try
            {
                await dbContext.SaveChangesAsync();
                break;
            }
            catch (DbUpdateException ex) when (EstViolationCleEtrangere(ex.InnerException))
            {
                var fautives = ex.Entries.ToList();
                // Rethrowing when EF names no entries prevents an endless loop of identical
                // failures.
                if (fautives.Count == 0)
                    throw;

                foreach (var entry in fautives)
                {
                    // The original state (Added or Modified) is kept so the row can be replayed
                    // exactly as it was queued.
                    quarantaine.Add((entry.Entity, entry.State));
                    entry.State = EntityState.Detached;
                }

                if (!dbContext.ChangeTracker.HasChanges())
                    break;
            }
        }

        if (quarantaine.Count == 0)
            return 0;

        _logger.LogInformation(
            "FK violation — rejeu ligne à ligne de {Count} ligne(s) mises en quarantaine pour isoler les orphelines.",
            quarantaine.Count);

        var reportees = 0;
        foreach (var (entity, etat) in quarantaine)
        {
            // Replaying one row per save isolates each orphan; rows that only failed because they
            // shared a batch with an orphan succeed here.
            dbContext.Entry(entity).State = etat;
            try
            {
                await dbContext.SaveChangesAsync();
            }
            catch (DbUpdateException ex) when (EstViolationCleEtrangere(ex.InnerException))
            {
                var entry = dbContext.Entry(entity);
                // Only the first key column is logged, so composite keys show a partial value.
                var cle = entry.Metadata.FindPrimaryKey()?.Properties
                    .Select(p => entry.CurrentValues[p])
                    .FirstOrDefault();
                // Detaching keeps the orphan out of every later SaveChanges in this cycle,
                // including the watermark save.
                entry.State = EntityState.Detached;
                reportees++;
                _logger.LogWarning("FK violation — deferring {EntityType} {EntityKey} to next cycle", entity.GetType().Name, cle);
            }
        }

        return reportees;
    }

    private async Task ApplyChangeAsync<T, TKey>(DbContext dbContext, EntityChangeDto<T, TKey> change, SyncResult result)
        where T : class, ISyncEntity<TKey>
    {
        var dbSet = dbContext.Set<T>();
        var existing = await dbSet.FindAsync(change.EntityId);

        switch (change.ChangeType)
        {
            case ChangeType.Created:
            case ChangeType.Updated:
                if (change.Entity is null)
                {
                    _logger.LogWarning("Cannot apply change — entity is null for {EntityId}", change.EntityId);
                    return;
                }

                if (existing is null)
                {
                    dbSet.Add(change.Entity);
                    result.EntitiesCreated++;
                    if (_options.EnableDetailedLogging)
                        _logger.LogDebug("Creating entity {EntityType} with ID {EntityId}", typeof(T).Name, change.EntityId);
                }
                else if (change.Version > existing.Version)
                {
                    dbContext.Entry(existing).CurrentValues.SetValues(change.Entity);
                    result.EntitiesUpdated++;
                    if (_options.EnableDetailedLogging)
                        _logger.LogDebug("Updating entity {EntityType} with ID {EntityId}", typeof(T).Name, change.EntityId);
                }
                else if (_options.EnableDetailedLogging)
                {
                    _logger.LogDebug("Skipping update — local version is newer or same for {EntityId}", change.EntityId);
                }
                break;

            case ChangeType.Deleted:
                if (existing is not null)
                {
                    // With IncludeDeleted the row is kept as a tombstone stamped with the server
                    // change time; otherwise it is removed outright. A delete for an unknown id is
                    // ignored and not counted.
                    if (_options.IncludeDeleted)
                    {
                        existing.IsDeleted = true;
                        existing.LastModified = change.Timestamp;
                    }
                    else
                    {
                        dbSet.Remove(existing);
                    }

                    result.EntitiesDeleted++;
                    if (_options.EnableDetailedLogging)
                        _logger.LogDebug("Deleting entity {EntityType} with ID {EntityId}", typeof(T).Name, change.EntityId);
                }
                break;
        }
    }

    public async Task<DateTime?> GetLastSyncTimeAsync<T>(DbContext dbContext) where T : class
    {
        try
        {
            var entityType = typeof(T).FullName ?? typeof(T).Name;
            var metadata = await dbContext.Set<SyncMetadata>()
                .FirstOrDefaultAsync(m => m.EntityType == entityType && m.ClientId == _options.ClientId);
            return metadata?.LastSyncTime;
        }
        catch
        {
            // Any read failure yields null, so the request is sent without a last sync time.
            return null;
        }
    }

    public async Task UpdateLastSyncTimeAsync<T>(DbContext dbContext, DateTime syncTime) where T : class
    {
        try
        {
            var entityType = typeof(T).FullName ?? typeof(T).Name;
            var set = dbContext.Set<SyncMetadata>();
            var metadata = await set
                .FirstOrDefaultAsync(m => m.EntityType == entityType && m.ClientId == _options.ClientId);

            if (metadata is null)
            {
                set.Add(new SyncMetadata
                {
                    Id = Guid.NewGuid(),
                    EntityType = entityType,
                    ClientId = _options.ClientId,
                    LastSyncTime = syncTime
                });
            }
            else
            {
                metadata.LastSyncTime = syncTime;
            }

            await dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Failures are only logged; the cycle still reports success and the old watermark
            // stays, so the same changes are fetched again next time.
            _logger.LogError(ex, "Failed to update last sync time for {EntityType}", typeof(T).Name);
        }
    }
}
