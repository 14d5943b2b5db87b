/*
 * Read-only cache, filled once by LoadStaticCache from a load delegate into a key/value store that
 * also supports named unique and non-unique indexes. The statistics object is created only by
 * LoadStaticCache, so TryGetValue, GetValue, ClearUsageStatistics and the count getters need that
 * call first. Hits and misses are counted only by TryGetValue and GetValue; ContainsKey, Keys,
 * Values and the named-index lookups count nothing. Capacity is reported as the number of items
 * loaded.
 */
using IxlaNo.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.Caching
{
    public class StaticCache<TKey, TValue> : IStaticCache<TKey, TValue>, ICacheStatistics
    {
        private CacheStatistics _cacheStatistics;
        private LoadCacheDelegate<TKey, TValue> _loadCacheDelegate;
        /// <summary>
        /// Holds the entries and every named index added through this class.
        /// </summary>
        private MultiIndexKeyValueStore<TKey, TValue> _cache = new MultiIndexKeyValueStore<TKey, TValue>();

        public StaticCache(LoadCacheDelegate<TKey, TValue> loadCacheDelegate)
        {
            _loadCacheDelegate = loadCacheDelegate;
        }

        public void ClearUsageStatistics()
        {
            _cacheStatistics.ClearUsageStatistics();
        }

        public void LoadStaticCache()
        {
            // The delegate is enumerated once; its pairs are added in the order they come.
            foreach (var item in _loadCacheDelegate())
            {
                _cache.Add(item.Key, item.Value);
            }

            long count = _cache.Keys.Count();
            // A new statistics object replaces any previous one, so a second load resets the hit
            // and miss counts.
            _cacheStatistics = new CacheStatistics(count);
            _cacheStatistics.SetObjectCount(count);
        }

        public bool ContainsKey(TKey key)
        {
            return _cache.ContainsKey(key);
        }

        /// <summary>
        /// Enumerates the store itself, so it reflects the same order and contents as
        /// GetEnumerator.
        /// </summary>
        public IEnumerable<TValue> Values
        {
            get
            {
                foreach (var item in this)
                {
                    yield return item.Value;
                }
            }
        }

        public IEnumerable<TKey> Keys
        {
            get
            {
                foreach (var item in this)
                {
                    yield return item.Key;
                }
            }
        }

        public TValue GetValue(TKey key)
        {
            TValue result;
            if (TryGetValue(key, out result))
            {
                return result;
            }

            // Throws KeyNotFoundException rather than returning a default. The miss is still
            // counted by TryGetValue.
            throw new KeyNotFoundException();
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (_cache.TryGetValue(key, out value))
            {
                _cacheStatistics.RegisterHit();
                return true;
            }

            _cacheStatistics.RegisterMiss();
            return false;
        }

        public bool ContainsNamedIndexKey<TIndexType>(string name, TIndexType key)
        {
            return _cache.ContainsNamedIndexKey<TIndexType>(name, key);
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap) where TIndexType : IEquatable<TIndexType>
        {
            _cache.AddUniqueNamedIndex<TIndexType>(name, indexMap);
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap, IEqualityComparer<TIndexType> comparer)
        {
            _cache.AddUniqueNamedIndex<TIndexType>(name, indexMap, comparer);
        }

        public TValue GetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            return _cache.GetByUniqueNamedIndex<TIndexType>(name, indexValue);
        }

        public bool TryGetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out TValue value)
        {
            return _cache.TryGetByUniqueNamedIndex<TIndexType>(name, indexValue, out value);
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap) where TIndexType : IEquatable<TIndexType>
        {
            _cache.AddNonUniqueNamedIndex<TIndexType>(name, indexMap);
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap, IEqualityComparer<TIndexType> comparer)
        {
            _cache.AddNonUniqueNamedIndex<TIndexType>(name, indexMap, comparer);
        }

        public List<TValue> GetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            return _cache.GetByNonUniqueNamedIndex<TIndexType>(name, indexValue);
        }

        public bool TryGetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out List<TValue> values)
        {
            return _cache.TryGetByNonUniqueNamedIndex<TIndexType>(name, indexValue, out values);
        }

        /// <summary>
        /// The same as the resident count: the cache never grows after loading, so its size is its
        /// capacity.
        /// </summary>
        public long GetCapacity()
        {
            return _cacheStatistics.GetResidentObjectCount();
        }

        public long GetResidentObjectCount()
        {
            return _cacheStatistics.GetResidentObjectCount();
        }

        /// <summary>
        /// The eviction count comes from the statistics object; this class itself never removes
        /// entries.
        /// </summary>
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

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _cache.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _cache.GetEnumerator();
        }
    }
}
