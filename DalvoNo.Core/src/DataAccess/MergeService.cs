/*
 * Merges duplicate rows of one entity type into a chosen survivor row within one transaction. Per
 * context type and entity type, it caches every foreign key in the EF Core model that points at
 * the entity. It then runs one SQL batch that repoints each referencing column from the victim
 * keys to the survivor key. Junction tables first get deletes that stop repointing from creating
 * duplicate pairs. Finally the victim rows are deleted and the transaction commits.
 */
using System.Data.Common;
using System.Text;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace DalvoNo.Core.DataAccess;

public class MergeService : IMergeService
{
    private readonly DbContext _context;
    private readonly ISqlGenerationHelper _sql;
    /// <summary>
    /// Static, so every instance shares it; the key includes the context type because BuildMetadata
    /// reads that context's model.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type ContextType, Type EntityType), MergeMetadata> _cache = new();

    private record MergeMetadata
    {
        public required string PrimaryKeyName { get; init; }
        public required List<RelMeta> Relationships { get; init; }
    }

    private record RelMeta
    {
        public required string Table { get; init; }
        public required string Column { get; init; }
        /// <summary>
        /// True when the referencing table's key is made only of foreign key properties and the
        /// table has exactly two foreign keys; OtherColumn then names the second one.
        /// </summary>
        public bool IsManyToMany { get; init; }
        public string? OtherColumn { get; init; }
    }

    public MergeService(DbContext context)
    {
        _context = context;
        _sql     = context.GetService<ISqlGenerationHelper>();
    }

    public async Task<MergeResult> MergeAsync<TEntity, TKey>(
        TKey survivorId, IEnumerable<TKey> victimIds)
        where TEntity : class
        where TKey    : IEquatable<TKey>
    {
        ArgumentNullException.ThrowIfNull(victimIds, nameof(victimIds));

        // Drops the survivor and repeats, e.g. survivor 3 with [3, 5, 5, 7] leaves [5, 7]; an
        // empty list returns an empty result without touching the database.
        List<TKey> victims = victimIds.Where(id => !id.Equals(survivorId)).Distinct().ToList();
        if (victims.Count == 0)
            return new MergeResult();

        var cacheKey = (_context.GetType(), typeof(TEntity));
        var meta     = _cache.GetOrAdd(cacheKey, _ => BuildMetadata(typeof(TEntity)));

        // The survivor is @p0 and victims are @p1..@pN, so [5, 7] gives the IN list "@p1,@p2";
        // table and column names are already delimited in the metadata.
        DbParameter survivorParam = CreateParameter("p0", survivorId!);
        List<DbParameter> victimParams = victims.Select((v, i) => CreateParameter($"p{i + 1}", v!)).ToList();
        string victimsInClause = string.Join(",", victimParams.Select(p => $"@{p.ParameterName}"));

        var sb = new StringBuilder();
        int duplicatesRemoved = 0;

        foreach (var rel in meta.Relationships)
        {
            // Both deletes must run before the update, otherwise repointing could leave two rows
            // with the same key pair.
            if (rel is { IsManyToMany: true, OtherColumn: not null })
            {
                // Removes victim links whose other side is already linked to the survivor.
                sb.AppendLine($"""
                    DELETE FROM {rel.Table}
                    WHERE  {rel.Column} IN ({victimsInClause})
                    AND    {rel.OtherColumn} IN (
                               SELECT {rel.OtherColumn} FROM {rel.Table} WHERE {rel.Column} = @p0
                           );
                    """);

                // Among victims linked to the same other row, keeps the one with the smallest
                // victim key; e.g. victims 5 and 7 both linked to tag 9 leaves only the 5 row,
                // which the update then repoints.
                sb.AppendLine($"""
                    DELETE FROM {rel.Table}
                    WHERE  {rel.Column} IN ({victimsInClause})
                    AND    {rel.OtherColumn} IN (
                               SELECT {rel.OtherColumn} FROM {rel.Table}
                               WHERE  {rel.Column} IN ({victimsInClause})
                               GROUP BY {rel.OtherColumn}
                               HAVING COUNT(*) > 1
                           )
                    AND    {rel.Column} > (
                               SELECT MIN(l2.{rel.Column}) FROM {rel.Table} l2
                               WHERE  l2.{rel.Column} IN ({victimsInClause})
                               AND    l2.{rel.OtherColumn} = {rel.Table}.{rel.OtherColumn}
                           );
                    """);

                sb.AppendLine($"""
                    UPDATE {rel.Table}
                    SET    {rel.Column} = @p0
                    WHERE  {rel.Column} IN ({victimsInClause});
                    """);
            }
            else
            {
                sb.AppendLine($"""
                    UPDATE {rel.Table}
                    SET    {rel.Column} = @p0
                    WHERE  {rel.Column} IN ({victimsInClause});
                    """);
            }
        }

        int recordsDeleted = 0;
        // The transaction sits inside the retried delegate, so a retry replays every statement in
        // a fresh transaction.
        await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using IDbContextTransaction transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                if (sb.Length > 0)
                {
                    await _context.Database.ExecuteSqlRawAsync(sb.ToString(), [survivorParam, ..victimParams]);
                }

                // Runs after the batch so no foreign key still references a victim when it is
                // deleted.
                recordsDeleted = await _context.Set<TEntity>()
                    .Where(e => victims.Contains(EF.Property<TKey>(e, meta.PrimaryKeyName)))
                    .ExecuteDeleteAsync();

                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                // After rollback, tracked entities may not match the database, so the tracker is
                // emptied before rethrowing.
                _context.ChangeTracker.Clear();
                throw;
            }
        }).ConfigureAwait(false);
       
        return new MergeResult
        {
            TablesAffected               = meta.Relationships.Count,
            RecordsDeleted               = recordsDeleted,
            DuplicateJunctionRowsRemoved = duplicatesRemoved
        };
    }
    
    /// <summary>
    /// Turns each foreign key whose principal is the entity into a delimited table and column pair;
    /// only the first property of each key is used.
    /// </summary>
    private MergeMetadata BuildMetadata(Type entityClrType)
    {
        IEntityType entityType = _context.Model.FindEntityType(entityClrType)
            ?? throw new ArgumentException($"Type '{entityClrType.Name}' is not mapped in the EF Core model.");

        string? primaryKeyName = entityType.FindPrimaryKey()?.Properties.FirstOrDefault()?.Name;
        if (primaryKeyName == null)
            throw new InvalidOperationException($"Entity '{entityClrType.Name}' does not have a primary key.");

        List<RelMeta> relationships = _context.Model.GetEntityTypes()
            .SelectMany(e => e.GetForeignKeys())
            .Where(fk => fk.PrincipalEntityType == entityType)
            .Select(fk =>
            {
                var declaringType = fk.DeclaringEntityType;
                string table  = declaringType.GetTableName() ?? declaringType.Name;
                string? schema = declaringType.GetSchema();

                var pkProps = declaringType.FindPrimaryKey()?.Properties
                              .Select(p => p.Name).ToHashSet() ?? [];
                var allFkProps = declaringType.GetForeignKeys()
                                 .SelectMany(f => f.Properties)
                                 .Select(p => p.Name)
                                 .ToHashSet();

                // A join entity keyed on (PostId, TagId) with exactly those two foreign keys
                // qualifies; a table keyed on a surrogate Id does not.
                bool isManyToMany = pkProps.Count > 0
                                    && pkProps.All(p => allFkProps.Contains(p))
                                    && declaringType.GetForeignKeys().Count() == 2;

                string? otherColumn = null;
                if (isManyToMany)
                {
                    // Takes the foreign key other than the current one, so a junction linking the
                    // entity to itself still gets the opposite column.
                    var other = declaringType.GetForeignKeys().First(f => f != fk);
                    otherColumn = _sql.DelimitIdentifier(other.Properties.First().Name);
                }

                return new RelMeta
                {
                    Table         = _sql.DelimitIdentifier(table, schema),
                    Column        = _sql.DelimitIdentifier(fk.Properties.First().Name),
                    IsManyToMany  = isManyToMany,
                    OtherColumn   = otherColumn
                };
            })
            .ToList();

        return new MergeMetadata
        {
            PrimaryKeyName = primaryKeyName,
            Relationships  = relationships
        };
    }

    private DbParameter CreateParameter(string name, object value)
    {
        DbParameter param = _context.Database.GetDbConnection().CreateCommand().CreateParameter();
        param.ParameterName = name;
        // Null becomes DBNull.Value, which ADO.NET uses for SQL NULL.
        param.Value = value ?? DBNull.Value;
        return param;
    }
}
