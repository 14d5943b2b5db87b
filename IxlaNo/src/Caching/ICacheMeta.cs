using System;


namespace IxlaNo.Caching
{
	/// <summary>
	/// Defines meta information for a cache.
	/// </summary>
	public interface ICacheMeta
	{
		/// <summary>
		/// The cache name.
		/// </summary>
		String CacheName { get; }
		/// <summary>
		/// Specifies whether the cache is a static cache. On a static
		/// cache, the data is loaded once at initialization and never changes
		/// thereafter.
		/// </summary>
		Boolean IsStatic { get; }
	}
}
