namespace IxlaNo.Caching
{
	/// <summary>
	/// Defines a cache that can be managed (flushed) over a consolidated service endpoint.
	/// </summary>
	public interface IManagedCache : ICacheStatistics, ICacheMeta
	{
		/// <summary>
		/// Flushes the cache.
		/// </summary>
		void FlushCache();
	}
}
