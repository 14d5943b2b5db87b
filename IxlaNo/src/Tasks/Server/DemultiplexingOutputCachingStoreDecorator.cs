/*
 * Wraps another output store with a small cache of output-table names per task type. Reads fill
 * the cache on a miss. Registering or unregistering writes through to the inner store and then
 * drops that type's entry, so the next read reloads it. Every call holds one lock, the cache
 * object itself.
 */
using IxlaNo.Caching;
using System;
using System.Collections.Generic;

namespace IxlaNo.Tasks.Server
{
    public class DemultiplexingOutputCachingStoreDecorator : IDemultiplexingOutputStore
    {
        private IDemultiplexingOutputStore _store;
        private const int CacheMaxSize = 5;
        private ICache<Type, string[]> _cache = new TransactionalCacheDecorator<Type, string[]>(new LRUCache<Type, string[]>(CacheMaxSize));

        public DemultiplexingOutputCachingStoreDecorator(IDemultiplexingOutputStore store)
        {
            _store = store;
        }

        public void RegisterOutput(Type taskType, string outputName)
        {
            lock (GetCacheLock())
            {
                _store.RegisterOutput(taskType, outputName);

                // The entry is dropped only after the store call returns, so if that call throws,
                // the old entry stays cached.
                _cache.Remove(taskType);
            }
        }

        public void UnregisterOutput(Type taskType, string outputName)
        {
            lock (GetCacheLock())
            {
                _store.UnregisterOutput(taskType, outputName);

                _cache.Remove(taskType);
            }
        }

        public string[] GetOutputs(Type taskType)
        {
            lock (GetCacheLock())
            {
                if (_cache.ContainsKey(taskType))
                {
                    return _cache.GetValue(taskType);
                }

                var outputs = _store.GetOutputs(taskType);
                _cache.Add(taskType, outputs);
                return outputs;
            }
        }

        /// <summary>
        /// Locking on the cache instance makes all three public methods run one at a time,
        /// including the inner store calls made while the lock is held.
        /// </summary>
        private object GetCacheLock()
        {
            return _cache;
        }
    }
}
