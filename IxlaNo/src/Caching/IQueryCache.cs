using System;
using System.Collections.Generic;
using IxlaNo.Data;

namespace IxlaNo.Caching
{
	public interface IQueryCache<TConcept, TKey>
	{
		/// <summary>
		/// Adds the indexes required by this QueryCache.
		/// </summary>
		/// <param name="cache">The cache to create the indexes.</param>
		/// <remarks>
		/// Only programmers creating new CachingStores with
		/// custom QueryCaches should be calling this method.
		/// </remarks>
		void AddIndexes( IMultiIndexProvider<TConcept> cache );

		/// <summary>
		/// Identifies whether the filters listed above would be cacheable, assuming cacheing was applied.
		/// </summary>
		/// <param name="filters">The filters to the caching store operation.</param>
		/// <returns>True if caching the filters is supported for this cache.</returns>
		bool ShouldCache( IEnumerable<IQueryFilter> filters );

		/// <summary>
		/// Gets the query criteria that are identified as cacheable by <see cref="ShouldCache" />
		/// from a list of <see cref="IQueryFilter">query filters</see>.
		/// </summary>
		QueryCriteria<TConcept, TKey> GetQueryCriteria( IEnumerable<IQueryFilter> filters );

		/// <summary>
		/// Identifies if this cache is satisfied with that given PartialLoadingDirective. Booleans are used
		/// to lets us know how to respond.
		/// </summary>
		/// <param name="criteria">The cacheable query criteria to check against this cache.</param>
		/// <param name="loadingDirective">The loading directive to check.</param>
		bool IsCached( QueryCriteria<TConcept, TKey> criteria, PartialLoadingDirective<TConcept> loadingDirective );

		/// <summary>
		/// Document said set the document inside the cache. This is what fulfills a
		/// particular query.
		/// </summary>
		/// <param name="criteria">The criteria to set as cached.</param>
		/// <param name="loadingDirective">The loading directive to set as cached.</param>
		void SetAsCached( QueryCriteria<TConcept, TKey> criteria, PartialLoadingDirective<TConcept> loadingDirective );

		/// <summary>
		/// When fetching data from a data source, including indexed properties
		/// ensures that the data to fulfill the filters on query will be loaded
		/// properly.
		/// </summary>
		/// <param name="loadingDirective">The loading directive created by the caller.</param>
		/// <param name="criteria">The query criteria to use to identify the required properties.</param>
		PartialLoadingDirective<TConcept> IncludeRequiredProperties( PartialLoadingDirective<TConcept> loadingDirective, QueryCriteria<TConcept, TKey> criteria );

		/// <summary>
		/// Event that identifies when an item is removed from the item cache
		/// and does not exist anywhere in memory. This allows query caches to be updated
		/// appropriately when the item cache evicts items. <code>Do not raise this event outside of an item cache.</code>
		/// </summary>
		/// <param name="concept">The recently evicted concept.</param>
		void OnRemovedFromItemCache( TConcept concept );

		/// <summary>
		/// Returns the internal managed caches of this cache with locking.
		/// </summary>
		IEnumerable<IManagedCache> GetManagedCaches( Object cacheLock );

		/// <summary>
		/// Clears the internal cache used for implementing query cacheing.
		/// </summary>
		void Clear();
	}
}
