using System.Collections.Generic;
using IxlaNo.Data;

namespace IxlaNo.Caching
{
	/// <summary>
	/// A QueryCriteriaProvider is the main controller for query based caches. It provides
	/// all of the logic necessary to identify what kinds of queries are cacheable and what kinds
	/// of indexed and loading directives are required to fulfill the queries against the cache.
	/// All the CachingStores provided by CachingStoreDecoratorFactory use cache indexing strategies
	/// provided by the QueryCriteriaProvider. All cache implementations know nothing about how to index
	/// data in the cache. They are entirely the responsibility of the CachingStores and the 
	/// QueryCriteriaProviders.
	/// </summary>
	/// <remarks>To override the caching behavior of a CachingStore hook up to the caching events
	/// of a particular caching store or provide new QueryCriteriaProvider and QueryCache implementations
	/// to provide the desired caching behavior.</remarks>
	/// <typeparam name="TConcept">The type of concept being queried.</typeparam>
	/// <typeparam name="TKey">The type of the key used by the cache.</typeparam>
	public interface IQueryCriteriaProvider<TConcept, TKey>
	{
		/// <summary>
		/// Gets the query criteria identified as cacheable by <see cref="ShouldCache" />
		/// from a list of <see cref="IQueryFilter">query filters</see>.
		/// </summary>
		QueryCriteria<TConcept, TKey> GetQueryCriteria( IEnumerable<IQueryFilter> filters );

		/// <summary>
		/// Identifies whether the filters listed above would be cacheable, assuming cacheing was applied.
		/// </summary>
		/// <param name="filters">The filters to the caching store operation.</param>
		/// <returns>True if caching the filters is supported by this query provider.</returns>
		bool ShouldCache( IEnumerable<IQueryFilter> filters );

		/// <summary>
		/// Adds the indexes required by a caching store in order to fulfill queries against the cacheable
		/// filtering criteria.
		/// </summary>
		/// <param name="cache">The cache to create the indexes.</param>
		/// <remarks>
		/// Only programmers creating new CachingStores with
		/// custom QueryCriteriaProviders should be attempting to call this method.
		/// </remarks>
		void AddIndexes( IMultiIndexProvider<TConcept> cache );

		/// <summary>
		/// Before requesting data from the data source, the CachingStore must ultimately identify
		/// what properties must come back from the datasource in order to fully fill the query. For example,
		/// when doing client based caching (caching after the data is loaded into the client and the data sources
		/// filters are still being applied) an entire record must be brought back in most cases in order to 
		/// sanity check the filters later based on additional client side filters. Alternatively, when using a server side
		/// cache, only the data required to fulfull the queries but does not contain any client side filters has to
		/// comeback.
		/// </summary>
		void IncludeIndexedProperties( PartialLoadingDirectiveBuilder<TConcept> builder );

		/// <summary>
		/// Gets all of the query keys that could potentially be affected by the given concept. For example,
		/// when doing a GetByFilters on some filters, if an item in the cache is removed that with certain values
		/// in its filtering properties, entries in the cache for those respective query keys would be affected.
		/// </summary>
		IEnumerable<object> GetAffectedQueryKeys( TConcept concept );
	}
}
