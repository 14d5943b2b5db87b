/*
 * Multi-index key/value cache with statistics; OnEviction passes the cache and the evicted entry.
 */
using System;
using System.Collections.Generic;


namespace IxlaNo.Caching
{
	public interface ICache<TKey, TValue>
		: ICacheStatistics, IMultiIndexKeyValueStore<TKey, TValue>, IMultiIndexProvider<TValue>
	{
		event Action<ICache<TKey, TValue>, KeyValuePair<TKey, TValue>> OnEviction;
	}
}
