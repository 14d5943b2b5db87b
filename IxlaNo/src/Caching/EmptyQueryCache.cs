/*
 * Query cache that caches nothing: every check answers false, every update does nothing and
 * loading directives pass through unchanged, so code written against IQueryCache runs without
 * caching any query.
 */
using System;
using System.Collections.Generic;

namespace IxlaNo.Caching
{
	public class EmptyQueryCache<TConcept, TKey> : IQueryCache<TConcept, TKey>
	{
		public void AddIndexes(IMultiIndexProvider<TConcept> cache)
		{
		}

		public bool ShouldCache(IEnumerable<IxlaNo.Data.IQueryFilter> filters)
		{
			return false;
		}

		public QueryCriteria<TConcept, TKey> GetQueryCriteria(IEnumerable<IxlaNo.Data.IQueryFilter> filters)
		{
			throw new NotImplementedException();
		}

		public bool IsCached(QueryCriteria<TConcept, TKey> criteria)
		{
			return false;
		}

		public bool IsCached(QueryCriteria<TConcept, TKey> criteria, IxlaNo.Data.PartialLoadingDirective<TConcept> loadingDirective)
		{
			return false;
		}

		public void SetAsCached(QueryCriteria<TConcept, TKey> criteria)
		{
		}

		public void SetAsCached(QueryCriteria<TConcept, TKey> criteria, IxlaNo.Data.PartialLoadingDirective<TConcept> loadingDirective)
		{
		}

		public IxlaNo.Data.PartialLoadingDirective<TConcept> IncludeRequiredProperties(IxlaNo.Data.PartialLoadingDirective<TConcept> loadingDirective, QueryCriteria<TConcept, TKey> criteria)
		{
			// Returns the caller's directive as is, adding neither criterion nor index properties.
			return loadingDirective;
		}

		public void OnRemovedFromItemCache(TConcept concept)
		{
		}

		public void Clear()
		{
		}

		/// <summary>
		/// Yields no managed cache, so callers collecting caches from it get nothing to list or
		/// flush.
		/// </summary>
		public IEnumerable<IManagedCache> GetManagedCaches(object cacheLock)
		{
			yield break;
		}
	}
}
