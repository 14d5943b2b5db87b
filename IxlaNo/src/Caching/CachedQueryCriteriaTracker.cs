using System;
using System.Collections.Generic;
using System.Linq;
using IxlaNo.Data;

namespace IxlaNo.Caching
{
	/// <summary>
	/// Remembers, for at most cacheSize queries in least recently used order, that the query's
	/// items are in the item cache and with which loading directive they were loaded.
	/// </summary>
	public class CachedQueryCriteriaTracker<TConcept, TKey> : ICacheStatistics
	{
		private LRUCache<QueryCriteria<TConcept, TKey>, PartialLoadingDirective<TConcept>> _cachedQueries;
		private Func<TConcept, IEnumerable<object>> _getAffectedQueryKeys;

		public CachedQueryCriteriaTracker(int cacheSize, Func<TConcept, IEnumerable<object>> getAffectedQueryKeys)
		{
			_cachedQueries = new LRUCache<QueryCriteria<TConcept, TKey>, PartialLoadingDirective<TConcept>>(cacheSize);
			_getAffectedQueryKeys = getAffectedQueryKeys;
		}

		/// <summary>
		/// A query counts as cached when its items were loaded with a directive that covers the one
		/// asked for.
		/// </summary>
		public bool IsQueryCached(QueryCriteria<TConcept, TKey> criteria, PartialLoadingDirective<TConcept> loadingDirective)
		{
			PartialLoadingDirective<TConcept> cachedDirective;
			return _cachedQueries.TryGetValue(criteria, out cachedDirective) && cachedDirective.IsSupersetOf(loadingDirective);
		}

		public void AddCachedQuery(QueryCriteria<TConcept, TKey> criteria, PartialLoadingDirective<TConcept> loadingDirective)
		{
			_cachedQueries.Set(criteria, loadingDirective);
		}

		/// <summary>
		/// Drops every query sharing a key with the item's affected query keys. A query without keys
		/// cannot tell whether it held the item, so it is dropped as well.
		/// </summary>
		public void OnRemovedFromCache(TConcept concept)
		{
			var affectedQueryKeys = new HashSet<object>(_getAffectedQueryKeys(concept));
			foreach (var criteria in _cachedQueries.Keys.ToList())
			{
				var queryKeys = criteria.GetQueryKeys().ToList();
				if (queryKeys.Count == 0 || queryKeys.Any(affectedQueryKeys.Contains))
				{
					_cachedQueries.Remove(criteria);
				}
			}
		}

		public void Clear()
		{
			_cachedQueries.Clear();
		}

		public long GetResidentObjectCount()
		{
			return _cachedQueries.GetResidentObjectCount();
		}

		public long GetEvictionCount()
		{
			return _cachedQueries.GetEvictionCount();
		}

		public long GetHitCount()
		{
			return _cachedQueries.GetHitCount();
		}

		public long GetMissCount()
		{
			return _cachedQueries.GetMissCount();
		}

		public long GetCapacity()
		{
			return _cachedQueries.GetCapacity();
		}

		public void ClearUsageStatistics()
		{
			_cachedQueries.ClearUsageStatistics();
		}
	}
}
