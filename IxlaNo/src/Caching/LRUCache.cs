/*
 * Keeps at most a fixed number of key/value pairs and evicts the least recently used one when a
 * new key arrives at a full cache. Each entry lives in one linked-list node that both the key map
 * and the recency queue hold, so a lookup finds the node through the map and moves it to the
 * queue's tail in constant time. Removing an entry has to take its node out of both structures,
 * and replacing a value means removing and re-adding it so the named indexes see the new node.
 * Hit, miss, eviction and object counts go to a statistics object, and an event reports each
 * evicted pair.
 */
namespace IxlaNo.Caching
{
    using System;
    using System.Collections.Generic;

    public class LRUCache<TKey,TValue> : ICache<TKey, TValue>
    {
        /// <summary>
        /// Capacity; zero or less makes Add store nothing.
        /// </summary>
        private int _maxSize;
        private CacheStatistics _cacheStatistics;
        /// <summary>
        /// Maps each key to its queue node; the named indexes are built over these nodes, so their
        /// index functions reach the value through node.Value.Value.
        /// </summary>
        private MultiIndexKeyValueStore<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _keyMap = new MultiIndexKeyValueStore<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
        /// <summary>
        /// Recency order: the head is the least recently used entry and the next to be evicted, the
        /// tail the most recently added or touched.
        /// </summary>
        private LinkedList<KeyValuePair<TKey, TValue>> _lruQueue = new LinkedList<KeyValuePair<TKey, TValue>>();

        public LRUCache(int maxSize)
        {
            _maxSize = maxSize;
            _cacheStatistics = new CacheStatistics(maxSize);
        }

        public void ClearUsageStatistics()
        {
            _cacheStatistics.ClearUsageStatistics();
        }

        public void Add(TKey key, TValue value)
        {
            if (key == null) throw new ArgumentNullException("key");
            if (value == null) throw new ArgumentNullException("value");
            // Checked before any eviction, so adding a duplicate key throws without evicting
            // anything.
            if (ContainsKey(key)) throw new InvalidOperationException("object already in cache");

            // Evicts before inserting, so the count never goes over _maxSize; a cache of size 0
            // keeps nothing.
            if (_maxSize <= 0) return;
            // Example: capacity 2 holding A then B, with A read since, gives queue B, A; adding C
            // finds Count 2 >= 2, evicts B and leaves A, C.
            if (_lruQueue.Count >= _maxSize)
            {
                EvictLRU();
            }

            // The map takes the node before the queue does, so a value that a unique index refuses
            // leaves the queue as it was.
            var lruQueueNode = new LinkedListNode<KeyValuePair<TKey, TValue>>(new KeyValuePair<TKey, TValue>(key, value));
            _keyMap.Add(key, lruQueueNode);
            _lruQueue.AddLast(lruQueueNode);
            _cacheStatistics.IncrementObjectCount();
        }

        /// <summary>
        /// Only this lookup and GetValue record hits and misses; the named-index lookups and
        /// ContainsKey record neither.
        /// </summary>
        public bool TryGetValue(TKey key, out TValue value)
        {
            if (key == null) throw new ArgumentNullException("key");

            LinkedListNode<KeyValuePair<TKey, TValue>> lruQueueNode;
            if (_keyMap.TryGetValue(key, out lruQueueNode))
            {
                _cacheStatistics.RegisterHit();
                // A hit makes the entry most recent, so it becomes the last candidate for
                // eviction.
                TouchLRUQueueNode(lruQueueNode);
                value = lruQueueNode.Value.Value;
                return true;
            }

            _cacheStatistics.RegisterMiss();
            value = default(TValue);
            return false;
        }

        public void Update(TKey key, TValue value)
        {
            if (key == null) throw new ArgumentNullException("key");

            // A missing key throws before Add runs, leaving the cache as it was; after a
            // successful Remove the count is below capacity, so with a positive capacity the Add
            // that follows never evicts.
            if (Remove(key) == false) throw new InvalidOperationException("key not present");
            Add(key, value);
        }

        public void Set(TKey key, TValue value)
        {
            if (key == null) throw new ArgumentNullException("key");

            // Like Update, removing and adding again gives a new node, so the named indexes are
            // updated with the new value, and moves the entry to the most recent end; a value that
            // a unique index refuses leaves the key out of both the map and the queue.
            Remove(key);
            Add(key, value);
        }

        public TValue GetValue(TKey key)
        {
            TValue value;
            if (TryGetValue(key, out value)) return value;
            // A miss has already been recorded by TryGetValue when this throws.
            throw new KeyNotFoundException();
        }

        /// <summary>
        /// Removing is not counted as an eviction and does not raise OnEviction.
        /// </summary>
        public bool Remove(TKey key)
        {
            if (key == null) throw new ArgumentNullException("key");

            LinkedListNode<KeyValuePair<TKey, TValue>> lruQueueNode;
            if (_keyMap.TryGetValue(key, out lruQueueNode))
            {
                _cacheStatistics.DecrementObjectCount();
                RemoveLRUQueueNode(lruQueueNode);
                return true;
            }
            return false;
        }

        public bool ContainsKey(TKey key)
        {
            if (key == null) throw new ArgumentNullException("key");

            // Checks presence without touching the entry, so its place in the eviction order stays
            // the same.
            return _keyMap.ContainsKey(key);
        }

        public void Clear()
        {
            _keyMap.Clear();
            _lruQueue.Clear();
            // The capacity in _maxSize is kept; only the entries and the statistics object are
            // cleared.
            _cacheStatistics.ClearCacheStatistics();
        }

        /// <summary>
        /// Yields values from least to most recently used, following the queue.
        /// </summary>
        public IEnumerable<TValue> Values
        {
            get
            {
                using (var enumerator = GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var current = enumerator.Current;
                        yield return current.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Keys come in the same order as Values.
        /// </summary>
        public IEnumerable<TKey> Keys
        {
            get
            {
                using (var enumerator = GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var current = enumerator.Current;
                        yield return current.Key;
                    }
                }
            }
        }

        /// <summary>
        /// Enumerates the queue itself, so pairs come least recently used first.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _lruQueue.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _lruQueue.GetEnumerator();
        }

        #region ICacheStatistics Members

        /// <summary>
        /// Returns the capacity given to the constructor, not the current number of entries.
        /// </summary>
        public long GetCapacity()
        {
            return _maxSize;
        }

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

        #endregion

        #region IMultiIndexKeyValueStore<TKey,TValue> Members

        public bool ContainsNamedIndexKey<TIndexType>(string name, TIndexType key)
        {
            return _keyMap.ContainsNamedIndexKey(name, key);
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap) where TIndexType : IEquatable<TIndexType>
        {
            // The caller's index function is wrapped so it receives the cached value rather than
            // the queue node.
            _keyMap.AddUniqueNamedIndex(name, n => indexMap(n.Value.Value));
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap, IEqualityComparer<TIndexType> comparer)
        {
            _keyMap.AddUniqueNamedIndex(name, n => indexMap(n.Value.Value), comparer);
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap) where TIndexType : IEquatable<TIndexType>
        {
            _keyMap.AddNonUniqueNamedIndex(name, n => indexMap(n.Value.Value));
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap, IEqualityComparer<TIndexType> comparer)
        {
            _keyMap.AddNonUniqueNamedIndex(name, n => indexMap(n.Value.Value), comparer);
        }

        public List<TValue> GetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            // Every returned entry is touched in list order, so the last one in the list ends up
            // most recent.
            return _keyMap.GetByNonUniqueNamedIndex(name, indexValue).ConvertAll(n =>
            {
                TouchLRUQueueNode(n);
                return n.Value.Value;
            });
        }

        public TValue GetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            var lruQueueNode = _keyMap.GetByUniqueNamedIndex(name, indexValue);
            // Touches the found node so it becomes most recent.
            TouchLRUQueueNode(lruQueueNode);
            return lruQueueNode.Value.Value;
        }

        public bool TryGetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out TValue value)
        {
            LinkedListNode<KeyValuePair<TKey, TValue>> lruQueueNode;
            if (_keyMap.TryGetByUniqueNamedIndex(name, indexValue, out lruQueueNode))
            {
                TouchLRUQueueNode(lruQueueNode);
                value = lruQueueNode.Value.Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        public bool TryGetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out List<TValue> values)
        {
            List<LinkedListNode<KeyValuePair<TKey, TValue>>> lruQueueNodes;
            if (_keyMap.TryGetByNonUniqueNamedIndex(name, indexValue, out lruQueueNodes))
            {
                values = lruQueueNodes.ConvertAll(n =>
                {
                    TouchLRUQueueNode(n);
                    return n.Value.Value;
                });
                return true;
            }
            // On a miss the out list is null, not empty.
            values = null;
            return false;
        }

        #endregion

        #region ICache<TKey,TValue> Members

        /// <summary>
        /// Raised only by EvictLRU, after the pair has left both the queue and the map.
        /// </summary>
        public event Action<ICache<TKey,TValue>,KeyValuePair<TKey,TValue>> OnEviction;

        #endregion

        /// <summary>
        /// Takes the node out of the map by its key and out of the queue; both must go together, or
        /// the map would point at a node no longer in the queue.
        /// </summary>
        private void RemoveLRUQueueNode(LinkedListNode<KeyValuePair<TKey, TValue>> lruQueueNode)
        {
            _keyMap.Remove(lruQueueNode.Value.Key);
            _lruQueue.Remove(lruQueueNode);
        }

        /// <summary>
        /// Unlinks the node and re-appends it at the tail, making it most recent; the node must
        /// belong to _lruQueue.
        /// </summary>
        private void TouchLRUQueueNode(LinkedListNode<KeyValuePair<TKey, TValue>> lruQueueNode)
        {
            _lruQueue.Remove(lruQueueNode);
            _lruQueue.AddLast(lruQueueNode);
        }

        private void ReplaceLRUQueueNode(LinkedListNode<KeyValuePair<TKey, TValue>> oldNode, LinkedListNode<KeyValuePair<TKey, TValue>> newNode)
        {
            _lruQueue.Remove(oldNode);
            _lruQueue.AddLast(newNode);
        }

        /// <summary>
        /// Called only from Add when the queue holds at least _maxSize entries with _maxSize
        /// positive, so First is never null here.
        /// </summary>
        private void EvictLRU()
        {
            var lruQueueNode = _lruQueue.First.Value;
            _lruQueue.RemoveFirst();
            // The map entry is found through the key stored in the pair, since the node is already
            // unlinked from the queue.
            _keyMap.Remove(lruQueueNode.Key);
            _cacheStatistics.RegisterEviction();
            _cacheStatistics.DecrementObjectCount();

            // The handler gets the evicted key and value after the entry is gone, so looking the
            // key up from the handler misses.
            if (OnEviction != null)
            {
                OnEviction(this, lruQueueNode);
            }
        }

    }
}
