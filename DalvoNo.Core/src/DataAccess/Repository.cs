/*
 * A generic Entity Framework Core repository for entities of type T whose key is of type TKey.
 * Most methods get a new context from the factory, run one operation on it and dispose it. Reads
 * go through CreateQuery, which applies untracked loading, includes, a filter, a dynamic sort and
 * offset paging, in that order. AddAsync and UpdateAsync can also take a caller's context, for
 * example one from BeginTransaction. With that context they only track changes, so the caller must
 * call SaveChanges and then CommitTransaction before disposing it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace DalvoNo.Core.DataAccess
{
    /// <summary>
    /// T needs a parameterless constructor and an Id from IPKable, which GetAllBasicAsync and
    /// GetProjectedByIdAsync read.
    /// </summary>
    public class Repository<T, TKey> where T : class, IPKable<TKey>, new()
    {
        /// <summary>
        /// Each operation calls this factory, and most of them dispose the result, so it must
        /// return a new context on every call.
        /// </summary>
        protected readonly Func<DbContext> _dbContextFactory;

        public Repository(Func<DbContext> dbContextFactory)
        {
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        }

        /// <summary>La fabrique de contextes du repository (la recherche d'une liste lit le même modèle).</summary>
        public Func<DbContext> DbContextFactory => _dbContextFactory;

        /// <summary>
        /// The caller owns the returned context and must dispose it. Its transaction stays open
        /// until CommitTransaction.
        /// </summary>
        public DbContext BeginTransaction()
        {
            var context = _dbContextFactory();
            context.Database.BeginTransaction();
            return context;
        }

        /// <summary>
        /// Starts a transaction on a context the caller already holds. The caller owns the returned
        /// transaction object.
        /// </summary>
        public async Task<IDbContextTransaction> BeginTransactionAsync(DbContext context)
        {
            return await context.Database.BeginTransactionAsync();
        }

        /// <summary>
        /// Only commits the open transaction. Tracked changes that were not saved on this context
        /// before this call are not written.
        /// </summary>
        public void CommitTransaction(DbContext context)
        {
            context.Database.CommitTransaction();
        }

        /// <summary>
        /// Marks the entity and its reachable graph as Added. Each named navigation's referenced
        /// entity is then reset to Unchanged, so an existing related row is not inserted again.
        /// </summary>
        public virtual async Task<T> AddAsync(T entity, DbContext? dbcontext = null, params string[] unchangedProps)
        {
            ArgumentNullException.ThrowIfNull(entity, nameof(entity));

            var db = dbcontext ?? _dbContextFactory();
            T newEntity;
            try
            {
                await db.AddAsync(entity);

                // A null or empty list skips the loop, and the whole graph is inserted.
                if (unchangedProps != null && unchangedProps.Length != 0)
                    foreach (var navigation in unchangedProps)
                    {
                        var entry = db.Entry(entity).Navigation(navigation);

                        if (entry != null && entry.CurrentValue != null)
                            db.Entry(entry.CurrentValue).State = EntityState.Unchanged;
                    }

                // Saves only on a context created here. On the caller's context nothing is written
                // until the caller saves.
                if (dbcontext == null)
                    await db.SaveChangesAsync();
                newEntity = entity;
            }
            finally
            {
                // Disposes the context created here even when saving throws. A caller's context is
                // left open.
                if (dbcontext == null)
                    await db.DisposeAsync();
            }


            return newEntity;
        }

        /// <summary>
        /// An empty sequence returns at once without creating a context. A lazily produced sequence
        /// is enumerated twice: once by Any and again by AddRangeAsync.
        /// </summary>
        public async Task AddRangeAsync(IEnumerable<T> entities)
        {
            ArgumentNullException.ThrowIfNull(entities, nameof(entities));
            if (entities.Any())
            {
                using var db = _dbContextFactory();
                try
                {
                    await db.AddRangeAsync(entities);
                    await db.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    // Any failure, including one from SaveChanges, is rethrown wrapped, with the
                    // original exception as the inner exception.
                    throw new InvalidOperationException("Error adding entities to database.", ex);
                }
            }
        }

        /// <summary>
        /// Update attaches the entity graph as Modified, so every column is written except the
        /// scalar properties named in unchangedProps. Returns the rows affected by SaveChanges, or
        /// 0 on a caller's context because nothing is saved here.
        /// </summary>
        public virtual async Task<int> UpdateAsync(T entity, DbContext? dbcontext = null, params string[] unchangedProps)
        {
            ArgumentNullException.ThrowIfNull(entity, nameof(entity));

            var db = dbcontext ?? _dbContextFactory();
            int rowct;
            try
            {
                var entry = db.Set<T>().Update(entity);
                if (unchangedProps != null)
                    foreach (var prop in unchangedProps)
                    {
                        var mark = entry.Property(prop);
                        mark.IsModified = false;
                    }
                if (dbcontext == null)
                    rowct = await db.SaveChangesAsync();
                else
                    rowct = 0;

            }
            finally
            {
                if (dbcontext == null)
                    await db.DisposeAsync();
            }

            return rowct;
        }

        /// <summary>
        /// Remove attaches the given instance as Deleted in a new context, so the row is found by
        /// its key. The returned instance belongs to a context that is disposed on return.
        /// </summary>
        public T Delete(T entity)
        {
            ArgumentNullException.ThrowIfNull(entity, nameof(entity));

            using var context = _dbContextFactory();
            var trackedEntity = context.Set<T>().Remove(entity);
            context.SaveChanges();
            return trackedEntity.Entity;
        }

        public async Task<T> DeleteAsync(T entity)
        {
            ArgumentNullException.ThrowIfNull(entity, nameof(entity));
            using var context = _dbContextFactory();
            var trackedEntity = context.Set<T>().Remove(entity);
            await context.SaveChangesAsync();
            return trackedEntity.Entity;
        }

        /// <summary>
        /// ExecuteUpdateAsync sends one bulk UPDATE without loading or tracking entities. When the
        /// predicate is null it becomes t =&gt; true, so every row of the table is updated.
        /// </summary>
        public async Task UpdateRangeAsync(
            Action<Microsoft.EntityFrameworkCore.Query.UpdateSettersBuilder<T>> setters,
            Expression<Func<T, bool>>? predicate = null)
        {
            predicate ??= t => true;
            using var context = _dbContextFactory();
            await context.Set<T>().Where(predicate).ExecuteUpdateAsync(setters);
        }

        /// <summary>
        /// The results are untracked and are read before the context is disposed. Navigations are
        /// not loaded because no includes are passed.
        /// </summary>
        public List<T> GetAll(Expression<Func<T, bool>>? predicate = null)
        {
            using var context = _dbContextFactory();
            return CreateQuery(context, predicate).ToList();
        }

        public async Task<List<T>> GetAllAsync(Expression<Func<T, bool>>? predicate = null)
        {
            using var context = _dbContextFactory();
            return await CreateQuery(context, predicate).ToListAsync();
        }

        /// <summary>
        /// Find returns null when no row has this key. The context is new, so the lookup always
        /// goes to the database.
        /// </summary>
        public T? GetById(TKey id)
        {
            using var context = _dbContextFactory();
            return context.Set<T>().Find(id);
        }

        public async Task<T?> GetByIdAsync(TKey id)
        {
            using var context = _dbContextFactory();
            return await context.Set<T>().FindAsync(id);
        }

        public T? GetFirstOrDefault(Expression<Func<T, bool>> predicate)
        {
            using var context = _dbContextFactory();
            return CreateQuery(context, predicate).FirstOrDefault();
        }

        public async Task<T?> GetFirstOrDefaultAsync(Expression<Func<T, bool>> predicate)
        {
            using var context = _dbContextFactory();
            return await CreateQuery(context, predicate).FirstOrDefaultAsync();
        }

        public bool Any(Expression<Func<T, bool>> predicate)
        {
            using var context = _dbContextFactory();
            return CreateQuery(context, predicate).Any();
        }

        public async Task<bool> AnyAsync(Expression<Func<T, bool>> predicate)
        {
            using var context = _dbContextFactory();
            return await CreateQuery(context, predicate).AnyAsync();
        }

        /// <summary>
        /// Runs asynchronously even though its name has no Async suffix.
        /// </summary>
        public async Task<int> GetCount(Expression<Func<T, bool>> searchPredicate)
        {
            using var context = _dbContextFactory();
            return await CreateQuery(context, searchPredicate).CountAsync();
        }

        /// <summary>
        /// The predicate string is parsed at runtime by System.Linq.Dynamic.Core, so bad syntax or
        /// an unknown property fails only at runtime.
        /// </summary>
        public int GetCount(string searchPredicate)
        {
            using var context = _dbContextFactory();
            return context.Set<T>().AsNoTracking().Count(searchPredicate);
        }

        /// <summary>
        /// pageNumber is zero-based. With pageSize 30 and pageNumber 2, rows 61 to 90 are returned.
        /// An empty searchOrderBy adds no ORDER BY.
        /// </summary>
        public async Task<List<T>> GetOffsetPaginatedResultsAsync(Expression<Func<T, bool>> searchPredicate, string searchOrderBy = "", int pageSize = 30, int pageNumber = 0, params string[] includs)
        {
            using var context = _dbContextFactory();
            return await CreateQuery(context, searchPredicate, searchOrderBy, pageSize, pageNumber, includs).ToListAsync();
        }

        /// <summary>
        /// CreateQuery already reads untracked. When asNoTracking is false,
        /// AsNoTrackingWithIdentityResolution is applied on top, so rows that share a related
        /// entity get one instance of it. The selector then projects each row of the page.
        /// </summary>
        public async Task<List<IPKable<TKey>>> GetOffsetPaginatedIPKablesAsync(Expression<Func<T, IPKable<TKey>>> selector, Expression<Func<T, bool>> searchPredicate, string searchOrderBy = "", int pageSize = 30, int pageNumber = 0, List<object>? parameters = null, bool asNoTracking = false, params string[] includs)
        {
            using var context = _dbContextFactory();
            var query = CreateQuery(context, searchPredicate, searchOrderBy, pageSize, pageNumber, includs);
            if (!asNoTracking)
                query = query.AsNoTrackingWithIdentityResolution();
            return await query.Select(selector).ToListAsync();
        }

        /// <summary>
        /// Passes no ordering, so the page is a plain Skip/Take by pageNumber over the filtered
        /// rows.
        /// </summary>
        public async Task<List<T>> GetKeysetPaginatedResultsAsync(Expression<Func<T, bool>> searchPredicate, int pageSize = 30, int pageNumber = 0)
        {
            using var context = _dbContextFactory();
            return await CreateQuery(context, searchPredicate, null, pageSize, pageNumber).ToListAsync();
        }

        /// <summary>
        /// The projection runs inside the query. A null predicate returns one entry per row in the
        /// table.
        /// </summary>
        public async Task<IEnumerable<ForeignKeyEntity>> GetForeignKeyEntitiesAsync(Expression<Func<T, ForeignKeyEntity>> foreignKeyEntitySelector, Expression<Func<T, bool>>? predicate = null)
        {
            using var context = _dbContextFactory();
            return await CreateQuery(context, predicate).Select(foreignKeyEntitySelector).ToListAsync();
        }

        /// <summary>Id + libellé de chaque entité : les valeurs des propriétés cherchées (type réel de l'entité) mises bout à bout.</summary>
        public async Task<IEnumerable<ForeignKeyEntity<TKey>>> GetAllBasicAsync(Func<IQueryable<T>, IQueryable<T>>? query = null, params string[] searchPropNames)
        {
            using var context = _dbContextFactory();
            var source = context.Set<T>().AsNoTracking();
            // The optional query callback can filter or sort the source before every remaining row
            // is loaded. The labels are then built in memory with reflection on each entity's
            // runtime type. For names A and B whose values are "x" and null, Value is "x": null,
            // blank and unknown properties are dropped, so no stray spaces appear.
            var entities = await (query?.Invoke(source) ?? source).ToListAsync();
            return entities.Select(e => new ForeignKeyEntity<TKey>
            {
                Id = e.Id,
                Value = string.Join(" ", searchPropNames.Select(n => e.GetType().GetProperty(n)?.GetValue(e)?.ToString())
                    .Where(v => !string.IsNullOrWhiteSpace(v)))
            }).ToList();
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public async Task<IPKable<TKey>?> GetProjectedByIdAsync(Expression<Func<T, IPKable<TKey>>> selector, TKey id, params string[] includs)
        {
            using var context = _dbContextFactory();
            // Id is compared through Equals on the generic key, which EF Core translates into a
            // key comparison. The projection keeps the query to the selected columns; the includes
            // are those of the page load, so the row reads the same.
            var result = await CreateQuery(context, includes: includs).Where(e => e.Id!.Equals(id)).Select(selector).FirstOrDefaultAsync();

            return result;
        }

        /// <summary>
        /// The order of steps matters: includes, then the filter, then the sort, and paging last,
        /// so Skip and Take count only filtered, sorted rows. orderBy is a Dynamic LINQ string such
        /// as "Name desc".
        /// </summary>
        private IQueryable<T> CreateQuery(DbContext context, Expression<Func<T, bool>>? predicate = null, string? orderBy = null, int pageSize = 0, int pageNumber = 0, params string[] includes)
        {
            var result = context.Set<T>().AsNoTracking();
            // Includes is null only when a caller passes null explicitly in place of the params
            // array.
            if (includes != null)
            {
                foreach (var include in includes)
                {
                    result = result.Include(include);
                }
            }

            if (predicate != null)
                result = result.Where(predicate);

            if (!string.IsNullOrWhiteSpace(orderBy))
                result = result.OrderBy(orderBy);

            // A pageSize of 0 or less turns paging off and returns every matching row.
            if (pageSize > 0)
                result = result.Skip(pageNumber * pageSize).Take(pageSize);
            return result;
        }
    }
}
