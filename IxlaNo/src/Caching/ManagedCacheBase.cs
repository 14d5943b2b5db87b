/*
 * Shared base for cache management handles: the statistics getters and ClearUsageStatistics
 * forward to the ICacheStatistics given at construction, and FlushCache lets a subclass clear its
 * cache only when it is not static.
 */
using System;

namespace IxlaNo.Caching
{
	public abstract class ManagedCacheBase : IManagedCache
	{
		private string _cacheName;
		private ICacheStatistics _cacheStatistics;

		public abstract bool IsStatic { get; }

		protected abstract void FlushCacheCore();

		public ManagedCacheBase(string cacheName, ICacheStatistics cacheStatistics)
		{
			_cacheName = cacheName;
			_cacheStatistics = cacheStatistics;
		}

		public void ClearUsageStatistics()
		{
			_cacheStatistics.ClearUsageStatistics();
		}

		public string CacheName { get { return _cacheName; } }

		public long GetResidentObjectCount()
		{
			return _cacheStatistics.GetResidentObjectCount();
		}

		public long GetEvictionCount()
		{
			return _cacheStatistics.GetEvictionCount();
		}

		public long GetHitCount()
		{
			return _cacheStatistics.GetHitCount();
		}

		public long GetMissCount()
		{
			return _cacheStatistics.GetMissCount();
		}

		public long GetCapacity()
		{
			return _cacheStatistics.GetCapacity();
		}

		public void FlushCache()
		{
			// Checked first so FlushCacheCore is never reached for a static cache; subclasses
			// decide only how to clear.
			if (IsStatic)
				throw new InvalidOperationException("cannot flush a static cache");
			FlushCacheCore();
		}
	}
}
