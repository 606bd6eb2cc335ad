/*
 * Contract for fetching key/value lookup lists built from entities, with optional query
 * customization and cache options, and for invalidating cached lists by entity type. Generic
 * overloads accept any key type through IPKable<TKey> and return ForeignKeyEntity<TKey>. Parallel
 * overloads fix the key to int and return the non-generic ForeignKeyEntity. The Active variants
 * also require the source entity to implement IActivable.
 */
using Microsoft.Extensions.Caching.Memory;
using DalvoNo.Core.ForeignKeys;
using System.Linq.Expressions;

namespace DalvoNo.Core.Abstractions
{
   
    public interface IForeignKeyCacheService
    {
        /// <summary>
        /// valuePropertySelector picks the string paired with each entity's key. queryCustomizer
        /// receives the source query and returns a reshaped one. Both the customizer and the cache
        /// options may be omitted.
        /// </summary>
        Task<IReadOnlyList<ForeignKeyEntity<TKey>>> GetLookupListAsync<TSourceEntity, TKey>(
            Expression<Func<TSourceEntity, string>> valuePropertySelector,
            Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer = null,
            MemoryCacheEntryOptions? cacheOptions = null)
            where TSourceEntity : class, IPKable<TKey>;

        Task<IReadOnlyList<ForeignKeyEntity<TKey>>> GetActiveLookupListAsync<TSourceEntity, TKey>(
            Expression<Func<TSourceEntity, string>> valuePropertySelector,
            Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer = null,
            MemoryCacheEntryOptions? cacheOptions = null)
            where TSourceEntity : class, IPKable<TKey>, IActivable;

        /// <summary>
        /// Returns a single entry for the given key instead of a whole list.
        /// </summary>
        Task<ForeignKeyEntity<TKey>> GetLookupItemAsync<TSourceEntity, TKey>(
            Expression<Func<TSourceEntity, string>> valuePropertySelector,
            TKey id)
            where TSourceEntity : class, IPKable<TKey>;

        // Pour surcharges de cles entières
        Task<IReadOnlyList<ForeignKeyEntity>> GetLookupListAsync<TSourceEntity>(
            Expression<Func<TSourceEntity, string>> valuePropertySelector,
            Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer = null,
            MemoryCacheEntryOptions? cacheOptions = null)
            where TSourceEntity : class, IPKable<int>;

        Task<IReadOnlyList<ForeignKeyEntity>> GetActiveLookupListAsync<TSourceEntity>(
            Expression<Func<TSourceEntity, string>> valuePropertySelector,
            Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? queryCustomizer = null,
            MemoryCacheEntryOptions? cacheOptions = null)
            where TSourceEntity : class, IPKable<int>, IActivable;

        Task<ForeignKeyEntity> GetLookupItemAsync<TSourceEntity>(
            Expression<Func<TSourceEntity, string>> valuePropertySelector,
            int id)
            where TSourceEntity : class, IPKable<int>;

        /// <summary>
        /// Overload for types that derive from ForeignKeyEntity themselves, so no value selector is
        /// needed.
        /// </summary>
        Task<IReadOnlyList<TForeignKeyEntity>> GetLookupListAsync<TForeignKeyEntity>(
           Func<IQueryable<TForeignKeyEntity>, IQueryable<TForeignKeyEntity>>? queryCustomizer = null,
           MemoryCacheEntryOptions? cacheOptions = null)
           where TForeignKeyEntity : ForeignKeyEntity;

        /// <summary>
        /// Invalidation takes either a generic argument or a runtime Type, for callers that only
        /// hold a Type.
        /// </summary>
        void Invalidate<TSourceEntity>();
        void Invalidate(Type sourceEntityType);
    }
}
