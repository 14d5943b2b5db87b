/*
 * Query cache that leaves filter decisions to the criteria provider and tracks the criteria marked
 * cached, each with its loading directive. The tracker, built from cacheSize and the provider's
 * GetAffectedQueryKeys, holds those criteria, learns of items dropped from the item cache, and
 * doubles as the statistics source for the managed wrapper handed out for flushing.
 */
using System.Collections.Generic;
using IxlaNo.Caching;
using IxlaNo.Data;

namespace IxlaNo.Caching
{
	public class QueryCache<TConcept, TKey> : IQueryCache<TConcept, TKey>
	{
		private class ManagedQueryCache : ManagedCacheBase
		{
			private object _lock;
			private CachedQueryCriteriaTracker<TConcept, TKey> _cachedCriteria;

			public ManagedQueryCache(CachedQueryCriteriaTracker<TConcept, TKey> cachedCriteria, object cacheLock)
				: base(typeof(TConcept).Name + "QueryCache", cachedCriteria)
			{
				_lock = cacheLock;
				_cachedCriteria = cachedCriteria;
			}

			public override bool IsStatic { get { return false; } }

			protected override void FlushCacheCore()
			{
				// Flushing takes the owner's shared lock, whereas QueryCache.Clear calls the
				// tracker without locking.
				lock (_lock)
				{
					_cachedCriteria.Clear();
				}
			}
		}

		private IQueryCriteriaProvider<TConcept, TKey> _criteriaProvider;
		private CachedQueryCriteriaTracker<TConcept, TKey> _cachedCriteria;

		public QueryCache(IQueryCriteriaProvider<TConcept, TKey> criteriaProvider, int cacheSize)
		{
			_cachedCriteria = new CachedQueryCriteriaTracker<TConcept, TKey>(cacheSize, criteriaProvider.GetAffectedQueryKeys);
			_criteriaProvider = criteriaProvider;
		}

		public void AddIndexes(IMultiIndexProvider<TConcept> cache)
		{
			_criteriaProvider.AddIndexes(cache);
		}

		public bool ShouldCache(IEnumerable<IQueryFilter> filters)
		{
			return _criteriaProvider.ShouldCache(filters);
		}

		public QueryCriteria<TConcept, TKey> GetQueryCriteria(IEnumerable<IQueryFilter> filters)
		{
			return _criteriaProvider.GetQueryCriteria(filters);
		}

		public bool IsCached(QueryCriteria<TConcept, TKey> criteria, PartialLoadingDirective<TConcept> loadingDirective)
		{
			return _cachedCriteria.IsQueryCached(criteria, loadingDirective);
		}

		public void SetAsCached(QueryCriteria<TConcept, TKey> criteria, PartialLoadingDirective<TConcept> loadingDirective)
		{
			_cachedCriteria.AddCachedQuery(criteria, loadingDirective);
		}

		public PartialLoadingDirective<TConcept> IncludeRequiredProperties(PartialLoadingDirective<TConcept> loadingDirective, QueryCriteria<TConcept, TKey> criteria)
		{
			// Starts from the caller's directive and adds the properties the criteria name plus
			// those the provider indexes.
			PartialLoadingDirectiveBuilder<TConcept> builder = new PartialLoadingDirectiveBuilder<TConcept>(loadingDirective);
			criteria.IncludeCriteriaProperties(builder);
			_criteriaProvider.IncludeIndexedProperties(builder);
			return builder.GetDirective();
		}

		public void OnRemovedFromItemCache(TConcept concept)
		{
			_cachedCriteria.OnRemovedFromCache(concept);
		}

		public void Clear()
		{
			_cachedCriteria.Clear();
		}

		public IEnumerable<IManagedCache> GetManagedCaches(object cacheLock)
		{
			// Each enumeration creates a new wrapper over the same tracker and lock.
			yield return new ManagedQueryCache(_cachedCriteria, cacheLock);
		}
	}
}
