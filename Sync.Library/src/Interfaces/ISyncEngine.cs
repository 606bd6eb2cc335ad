using Sync.Library.Models;
using Microsoft.EntityFrameworkCore;

namespace Sync.Library.Interfaces 
{
    /// <summary>
    /// Main synchronization engine that orchestrates the sync process.
    /// Handles communication with the sync API, entity storage, and change tracking.
    /// </summary>
    public interface ISyncEngine
    {
        /// <summary>
        /// Synchronizes entities of type T from the remote server.
        /// </summary>
        /// <typeparam name="T">Entity type implementing ISyncEntity.</typeparam>
        /// <typeparam name="TKey">Primary key type of the entity.</typeparam>
        /// <param name="dbContext">The DbContext to use for database operations.</param>
        /// <returns>Result containing counts of synchronized entities.</returns>
        Task<SyncResult> SyncEntityTypeAsync<T, TKey>(DbContext dbContext) where T : class, ISyncEntity<TKey>;

        /// <summary>
        /// Gets the last synchronization time for a specific entity type.
        /// </summary>
        Task<DateTime?> GetLastSyncTimeAsync<T>(DbContext dbContext) where T : class;

        /// <summary>
        /// Updates the synchronization metadata for an entity type.
        /// </summary>
        Task UpdateLastSyncTimeAsync<T>(DbContext dbContext, DateTime syncTime) where T : class;
    }
}
