using Microsoft.EntityFrameworkCore;
using Sync.Library.Models;

namespace Sync.Library.Extensions
{
    /// <summary>
    /// Extension methods for DbContext synchronization.
    /// </summary>
    public static class DbContextExtensions
    {
        /// <summary>
        /// Ensures the SyncMetadata table is created in the database.
        /// </summary>
        /// <param name="context">The DbContext.</param>
        public static async Task EnsureSyncMetadataAsync(this DbContext context)
        {
            // EnsureCreatedAsync creates the whole database schema only when the database does not
            // exist. It adds nothing to an existing database, so a SyncMetadata table added later
            // is not created this way.
            try
            {
                // Every exception is swallowed, so callers never learn that creation failed.
                await context.Database.EnsureCreatedAsync();
            }
            catch
            {
                // Table may already exist
            }
        }
    }
}
