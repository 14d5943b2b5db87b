/*
 * Wraps data stores with caching, where the query criteria provider decides which queries are
 * cached. Decorate covers stores with a struct key, optionally with a natural key, whose concepts
 * can be cloned and partially loaded. DecorateCustom has the caller build the caching store
 * through a delegate given the original store, an item cache and a query cache. Its result must
 * also be an IManagedCacheContainer.
 */
using System;
using IxlaNo.Data;

namespace IxlaNo.Caching
{
	public interface ICachingStoreDecoratorFactory
	{
		IStore<TConcept, TKey> Decorate<TConcept, TKey>( IStore<TConcept, TKey> store, IQueryCriteriaProvider<TConcept, TKey> criteriaProvider )
			where TConcept : IKeyedConcept<TKey>, ICloneable<TConcept>, IPartialLoadable<TConcept>, new()
			where TKey : struct, IEquatable<TKey>;

		INaturalKeyedStore<TConcept, TKey, TNaturalKey> Decorate<TConcept, TKey, TNaturalKey>( INaturalKeyedStore<TConcept, TKey, TNaturalKey> store, IQueryCriteriaProvider<TConcept, TKey> criteriaProvider )
			where TConcept : IKeyedConcept<TKey>, INaturalKeyedConcept<TNaturalKey>, ICloneable<TConcept>, IPartialLoadable<TConcept>, new()
			where TKey : struct, IEquatable<TKey>
			where TNaturalKey : IEquatable<TNaturalKey>, IComparable<TNaturalKey>;

		TStore DecorateCustom<TConcept, TKey, TStore, TCachingStore>( TStore store, IQueryCriteriaProvider<TConcept, TKey> queryCriteriaProvider, Func<TStore, ICache<TKey, TConcept>, IQueryCache<TConcept, TKey>, TCachingStore> constructor )
			where TCachingStore : TStore, IManagedCacheContainer;
	}
}
