/*
 * Counters for one cache, each changed atomically through Interlocked, with every getter using
 * Interlocked.Read so a 64-bit count is never read half-written on 32-bit platforms. Capacity is
 * set once at construction and never updated.
 */
using System.Threading;

namespace IxlaNo.Caching
{
	public class CacheStatistics : ICacheStatistics
	{
		private long _hits;
		private long _misses;
		private long _evictions;
		private long _objects;
		private long _capacity;

		public CacheStatistics(long capacity)
		{
			_capacity = capacity;
		}

		public void RegisterHit()
		{
			Interlocked.Increment(ref _hits);
		}

		public void RegisterMiss()
		{
			Interlocked.Increment(ref _misses);
		}

		public void RegisterEviction()
		{
			Interlocked.Increment(ref _evictions);
		}

		public void IncrementObjectCount()
		{
			Interlocked.Increment(ref _objects);
		}

		public void DecrementObjectCount()
		{
			Interlocked.Decrement(ref _objects);
		}

		public void SetObjectCount(long objectCount)
		{
			Interlocked.Exchange(ref _objects, objectCount);
		}

		/// <summary>
		/// Resets the three usage counters one after another; each reset is atomic, but a
		/// concurrent reader may see some already zeroed and others not. Object count and capacity
		/// stay.
		/// </summary>
		public void ClearUsageStatistics()
		{
			Interlocked.Exchange(ref _hits, 0);
			Interlocked.Exchange(ref _misses, 0);
			Interlocked.Exchange(ref _evictions, 0);
		}

		/// <summary>
		/// Also zeroes the resident-object count; capacity is kept.
		/// </summary>
		public void ClearCacheStatistics()
		{
			Interlocked.Exchange(ref _objects, 0);
			ClearUsageStatistics();
		}

		public long GetResidentObjectCount()
		{
			return Interlocked.Read(ref _objects);
		}

		public long GetEvictionCount()
		{
			return Interlocked.Read(ref _evictions);
		}

		public long GetHitCount()
		{
			return Interlocked.Read(ref _hits);
		}

		public long GetMissCount()
		{
			return Interlocked.Read(ref _misses);
		}

		public long GetCapacity()
		{
			return Interlocked.Read(ref _capacity);
		}
	}
}
