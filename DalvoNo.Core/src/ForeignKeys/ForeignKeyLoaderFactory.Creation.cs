using System.Collections.ObjectModel;
using System.Linq.Expressions;
using Microsoft.Extensions.Caching.Memory;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Core.ForeignKeys
{
	/// <summary>
	/// Listes de clés étrangères chargées à la demande depuis le cache : chaque chargeur lit la
	/// liste (id, libellé) au premier accès, et sa commande Refresh vide le cache du type avant de
	/// la relire.
	/// </summary>
	public static partial class ForeignKeyLoaderFactory
	{
		public static CollectionLazyLoader<ObservableCollection<ForeignKeyEntity>, ForeignKeyEntity> CreateFromSource<TSourceEntity>(
			IForeignKeyCacheService cacheService,
			Expression<Func<TSourceEntity, string>> valueExpression,
			Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? shape = null,
			MemoryCacheEntryOptions? options = null)
			where TSourceEntity : class, IPKable<int> =>
			AvecRafraichissement(cacheService, typeof(TSourceEntity),
				new CollectionLazyLoader<ObservableCollection<ForeignKeyEntity>, ForeignKeyEntity>(
					new ObservableCollection<ForeignKeyEntity>(),
					() => LoadCachedAsync(cacheService, valueExpression, shape!, options)));

		public static CollectionLazyLoader<ObservableCollection<ForeignKeyEntity>, ForeignKeyEntity> CreateActiveFromSource<TSourceEntity>(
			IForeignKeyCacheService cacheService,
			Expression<Func<TSourceEntity, string>> valueExpression,
			Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? shape = null,
			MemoryCacheEntryOptions? options = null)
			where TSourceEntity : class, IPKable<int>, IActivable =>
			AvecRafraichissement(cacheService, typeof(TSourceEntity),
				new CollectionLazyLoader<ObservableCollection<ForeignKeyEntity>, ForeignKeyEntity>(
					new ObservableCollection<ForeignKeyEntity>(),
					() => LoadActiveCachedAsync(cacheService, valueExpression, shape!, options)));

		public static CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<TKey>>, ForeignKeyEntity<TKey>> CreateFromSource<TSourceEntity, TKey>(
			IForeignKeyCacheService cacheService,
			Expression<Func<TSourceEntity, string>> valueExpression,
			Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? shape = null,
			MemoryCacheEntryOptions? options = null)
			where TSourceEntity : class, IPKable<TKey> =>
			AvecRafraichissement(cacheService, typeof(TSourceEntity),
				new CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<TKey>>, ForeignKeyEntity<TKey>>(
					new ObservableCollection<ForeignKeyEntity<TKey>>(),
					() => LoadCachedAsync<TSourceEntity, TKey>(cacheService, valueExpression, shape!, options)));

		public static CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<TKey>>, ForeignKeyEntity<TKey>> CreateActiveFromSource<TSourceEntity, TKey>(
			IForeignKeyCacheService cacheService,
			Expression<Func<TSourceEntity, string>> valueExpression,
			Func<IQueryable<TSourceEntity>, IQueryable<TSourceEntity>>? shape = null,
			MemoryCacheEntryOptions? options = null)
			where TSourceEntity : class, IPKable<TKey>, IActivable =>
			AvecRafraichissement(cacheService, typeof(TSourceEntity),
				new CollectionLazyLoader<ObservableCollection<ForeignKeyEntity<TKey>>, ForeignKeyEntity<TKey>>(
					new ObservableCollection<ForeignKeyEntity<TKey>>(),
					() => LoadActiveCachedAsync<TSourceEntity, TKey>(cacheService, valueExpression, shape!, options)));

		private static CollectionLazyLoader<TCollection, TItem> AvecRafraichissement<TCollection, TItem>(
			IForeignKeyCacheService cacheService, Type cacheType, CollectionLazyLoader<TCollection, TItem> chargeur)
			where TCollection : class, ICollection<TItem>
		{
			chargeur.RefreshCommand = new AsyncRelayCommand(() => RefreshCachedCollectionAsync(cacheService, cacheType, chargeur));
			// La liste affichée (la même collection, remplie sur place) retrouve sa commande par le
			// registre, que le bouton ⟳ de SpAutoCompleteBox consulte.
			LookupRefreshRegistry.Register(chargeur.Collection, chargeur.RefreshCommand);
			return chargeur;
		}
	}
}
