/*
 * Keeps named management handles for caches and exposes them remotely. CachingManager gathers
 * every IManagedCache from each registered container into a name-keyed dictionary and serves name
 * listings, statistics snapshots and flushes from it. CachingManagerService, hosted as one
 * instance for all calls, forwards each operation to a single CachingManager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;

namespace IxlaNo.Caching
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class CachingManagerService : ICachingManager
	{
		private ICachingManager _cachingManager;

		public CachingManagerService(CachingManager cachingManager)
		{
			_cachingManager = cachingManager;
		}

		public string[] GetCacheNames()
		{
			return _cachingManager.GetCacheNames();
		}

		public CacheMetaInfo GetCacheInfo(string name)
		{
			return _cachingManager.GetCacheInfo(name);
		}

		public void FlushCache(string name)
		{
			_cachingManager.FlushCache(name);
		}
	}

	public class CachingManager : ICachingManager
	{
		public string[] GetCacheNames()
		{
			return new List<string>(_managedCaches.Keys).ToArray();
		}

		public CacheMetaInfo GetCacheInfo(string name)
		{
			// An unknown name throws KeyNotFoundException; the counters are read one after
			// another, so the snapshot is not taken atomically.
			IManagedCache cache = _managedCaches[name];
			return new CacheMetaInfo()
				{
					Name = cache.CacheName,
					IsStatic = cache.IsStatic,
					Evictions = cache.GetEvictionCount(),
					Hits = cache.GetHitCount(),
					Misses = cache.GetMissCount(),
					Objects = cache.GetResidentObjectCount(),
					Capacity = cache.GetCapacity()
				};
		}

		public void FlushCache(string name)
		{
			IManagedCache cache = _managedCaches[name];
			// Static caches throw InvalidOperationException here, from
			// ManagedCacheBase.FlushCache.
			cache.FlushCache();
		}

		public void RegisterCacheContainer(IManagedCacheContainer cacheContainer)
		{
			RegisterCaches(cacheContainer.GetManagedCaches());
		}

		private void RegisterCaches(IEnumerable<IManagedCache> caches)
		{
			foreach (IManagedCache cache in caches)
			{
				RegisterCache(cache);
			}
		}

		private void RegisterCache(IManagedCache cache)
		{
			// Names must be unique across all registered containers; a duplicate stops
			// registration midway, leaving the container's earlier caches registered.
			if (_managedCaches.ContainsKey(cache.CacheName))
				throw new InvalidOperationException(string.Format("trying to add duplicate cache: {0}", cache.CacheName));
			_managedCaches.Add(cache.CacheName, cache);
		}

		private Dictionary<string, IManagedCache> _managedCaches = new Dictionary<string, IManagedCache>();
	}
}
