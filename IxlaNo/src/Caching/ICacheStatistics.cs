namespace IxlaNo.Caching
{
	/// <summary>
	/// Counts are longs; ClearUsageStatistics resets hit and miss style counters.
	/// </summary>
	public interface ICacheStatistics
	{
		long GetResidentObjectCount();
		long GetEvictionCount();
		long GetHitCount();
		long GetMissCount();

		/// <summary>
		/// Gets the maximum number of objects that this cache can hold.
		/// </summary>
		long GetCapacity();

		void ClearUsageStatistics();
	}
}
