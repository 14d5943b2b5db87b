using System.Collections.Generic;

namespace IxlaNo.Caching
{
	/// <summary>
	/// Defines an object that contains 1 to n managed caches that
	/// can be managed (flushed) over a consolidated service endpoint.
	/// </summary>
	public interface IManagedCacheContainer
	{
		/// <summary>
		/// Returns the managed caches contained in this object.
		/// </summary>
		IEnumerable<IManagedCache> GetManagedCaches();
	}
}
