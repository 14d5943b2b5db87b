using System;
using System.Collections.Generic;

namespace IxlaNo.Caching
{
	public interface IMultiIndexProvider<TValue>
	{
		/// <summary>
		/// Adds an index for this object. An index named primary is created by default
		/// and is created during construction. Use the indexName to specify the name of the index
		/// in which to add the response to. And use the indexValue to specify the secondary index.
		/// Requests for a value associated within an index add a overhead of TIndexType.GetHashCode()
		/// for each index used.
		/// </summary>
		/// <typeparam name="TIndexType">The response type returned by the indexMap function.</typeparam>
		/// <param name="name">The index map name.</param>
		/// <param name="indexMap">The function that maps a </param>
		void AddUniqueNamedIndex<TIndexType>( String name, Func<TValue, TIndexType> indexMap )
			where TIndexType : IEquatable<TIndexType>;
		/// <summary>
		/// This overload has no IEquatable constraint; the comparer supplies equality instead.
		/// </summary>
		void AddUniqueNamedIndex<TIndexType>( String name, Func<TValue, TIndexType> indexMap, IEqualityComparer<TIndexType> comparer );

	    /// <summary>
	    /// Unique indexes map each index value to at most one item.
	    /// </summary>
	    TValue GetByUniqueNamedIndex<TIndexType>( String name, TIndexType indexValue );
	    bool TryGetByUniqueNamedIndex<TIndexType>(String name, TIndexType indexValue, out TValue value);

        void AddNonUniqueNamedIndex<TIndexType>( String name, Func<TValue, TIndexType> indexMap )
			where TIndexType : IEquatable<TIndexType>;
		void AddNonUniqueNamedIndex<TIndexType>( String name, Func<TValue, TIndexType> indexMap, IEqualityComparer<TIndexType> comparer );
		/// <summary>
		/// Non-unique indexes return every item that shares the index value.
		/// </summary>
		List<TValue> GetByNonUniqueNamedIndex<TIndexType>( String name, TIndexType indexValue );

	    bool TryGetByNonUniqueNamedIndex<TIndexType>(String name, TIndexType indexValue, out List<TValue> values);

	    /// <summary>
	    /// Tests whether the named index holds the key, without fetching the item.
	    /// </summary>
	    bool ContainsNamedIndexKey<TIndexType>( String name, TIndexType key );
	}
}
