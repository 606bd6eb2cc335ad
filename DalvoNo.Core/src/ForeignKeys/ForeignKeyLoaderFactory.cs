/*
 * Private helpers that forward lookup-list loads to the cache service, picking between all-rows
 * and active-only calls and between int and generic keys. The shape function and the optional
 * memory-cache entry options are passed through unchanged. RefreshCachedCollectionAsync pairs
 * cache invalidation for one type with a forced reload of a lazy collection.
 */
using Microsoft.Extensions.Caching.Memory;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.ForeignKeys;
using System.Linq.Expressions;

namespace DalvoNo.Core.ForeignKeys
{
	public static partial class ForeignKeyLoaderFactory
	{
		/// <summary>
		/// TItem is itself a ForeignKeyEntity subtype, so unlike the other overloads no value
		/// expression is passed for building display text.
		/// </summary>
		private static async Task<IEnumerable<TItem>> LoadCachedAsync<TItem>(
			IForeignKeyCacheService cacheService,
			Func<IQueryable<TItem>, IQueryable<TItem>> shape,
			MemoryCacheEntryOptions? options) where TItem : ForeignKeyEntity =>
			await cacheService.GetLookupListAsync(shape, options);

		private static async Task<IEnumerable<ForeignKeyEntity>> LoadCachedAsync<TSourceEntity>(
			IForeignKeyCacheService cacheService,
			Expression<Func<TSourceEntity, string>> valueExpression,
			Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>> shape,
			MemoryCacheEntryOptions? options)
			where TSourceEntity : class, IPKable<int> =>
			await cacheService.GetLookupListAsync(valueExpression, shape, options);

		/// <summary>
		/// Takes the same arguments as the int overload above but calls the active-list variant,
		/// which is why TSourceEntity must also implement IActivable.
		/// </summary>
		private static async Task<IEnumerable<ForeignKeyEntity>> LoadActiveCachedAsync<TSourceEntity>(
			IForeignKeyCacheService cacheService,
			Expression<Func<TSourceEntity, string>> valueExpression,
			Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>> shape,
			MemoryCacheEntryOptions? options)
			where TSourceEntity : class, IPKable<int>, IActivable =>
			await cacheService.GetActiveLookupListAsync(valueExpression, shape, options);

		/// <summary>
		/// The service call names its type arguments explicitly because TKey occurs only in a
		/// constraint and the return type, so it cannot be inferred from the arguments.
		/// </summary>
		private static async Task<IEnumerable<ForeignKeyEntity<TKey>>> LoadCachedAsync<TSourceEntity, TKey>(
			IForeignKeyCacheService cacheService,
			Expression<Func<TSourceEntity, string>> valueExpression,
			Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>> shape,
			MemoryCacheEntryOptions? options)
			where TSourceEntity : class, IPKable<TKey> =>
			await cacheService.GetLookupListAsync<TSourceEntity, TKey>(valueExpression, shape, options);

		private static async Task<IEnumerable<ForeignKeyEntity<TKey>>> LoadActiveCachedAsync<TSourceEntity, TKey>(
			IForeignKeyCacheService cacheService,
			Expression<Func<TSourceEntity, string>> valueExpression,
			Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>> shape,
			MemoryCacheEntryOptions? options)
			where TSourceEntity : class, IPKable<TKey>, IActivable =>
			await cacheService.GetActiveLookupListAsync<TSourceEntity, TKey>(valueExpression, shape, options);

		private static async Task RefreshCachedCollectionAsync<TCollection, TItem>(
			IForeignKeyCacheService cacheService,
			Type cacheType,
			CollectionLazyLoader<TCollection, TItem> collectionLoader)
			where TCollection : class, ICollection<TItem>
		{
			// The cache entry for cacheType is dropped before the reload starts, so a reload that
			// reads through the cache finds no entry for that type.
			cacheService.Invalidate(cacheType);
			await collectionLoader.LoadAsync(forceReload: true);
		}

	}
}
