namespace IxlaNo.Caching
{
	/// <summary>
	/// Defines a cache that is a static operating such that it cannot
	/// evict any records.
	/// </summary>
	public interface IStaticCache<TKey, TValue>
		: ICacheStatistics, IReadOnlyKeyValueStore<TKey, TValue>, IMultiIndexProvider<TValue>
	{
		/// <summary>
		/// Fills the cache once; after that it is read-only and evicts nothing.
		/// </summary>
		void LoadStaticCache();
	}
}
