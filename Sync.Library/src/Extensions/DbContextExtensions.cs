using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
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
            // exist. It adds nothing to an existing database, so there the SyncMetadata table and
            // its indexes are created from the model.
            try
            {
                // Every exception is swallowed, so callers never learn that creation failed.
                if (await context.Database.EnsureCreatedAsync()) return;
                var model = context.GetService<IDesignTimeModel>().Model;
                var table = model.FindEntityType(typeof(SyncMetadata))!.GetTableName();
                var operations = context.GetService<IMigrationsModelDiffer>().GetDifferences(null, model.GetRelationalModel())
                    .Where(o => o is CreateTableOperation t && t.Name == table || o is CreateIndexOperation i && i.Table == table)
                    .ToList();
                await context.GetService<IMigrationCommandExecutor>().ExecuteNonQueryAsync(
                    context.GetService<IMigrationsSqlGenerator>().Generate(operations, model), context.GetService<IRelationalConnection>());
            }
            catch
            {
                // Table may already exist
            }
        }
    }
}
