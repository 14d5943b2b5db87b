using System.Collections.Generic;

namespace IxlaNo.Caching
{
	/// <summary>
	/// A delegate that is called when a cache should be loaded with data.
	/// </summary>
	/// <returns>All entries for the cache.</returns>
	public delegate IEnumerable<KeyValuePair<TKey, TValue>> LoadCacheDelegate<TKey, TValue>();
}
