/*
 * Wraps an inner store with a per-key item cache and a query cache, so repeated reads and repeated
 * queries can be served from memory. Reads and cacheable queries look in Cache under CacheLock
 * first; on a miss they go to the inner store and put what comes back into Cache. Persists write
 * through, then re-read the stored rows and overwrite their cache entries. Deletes take DeleteLock
 * exclusively, while reads, persists and queries hold it shared, so a deleted item cannot be
 * re-cached by a concurrent call on this store. Entries flagged as partially loaded are treated as
 * misses by Get.
 */
using IxlaNo.Data;
using IxlaNo.EnumerableExtensions;
using IxlaNo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.Caching
{
    public class CachingStore<TConcept, TKey> : IStore<TConcept, TKey>, IManagedCacheContainer
    where TConcept : IKeyedConcept<TKey>, ICloneable<TConcept>, IPartialLoadable<TConcept>, new()
    where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Every persist, delete and cache miss is forwarded here.
        /// </summary>
        private readonly IStore<TConcept, TKey> _innerStore;
        private readonly IQueryCache<TConcept, TKey> _queryCache;
        /// <summary>
        /// When true, items handed to callers are copies, so that callers changing them do not
        /// change the cached instances.
        /// </summary>
        private readonly bool _clone;

        /// <summary>
        /// Guards Cache and the query cache's state. ManagedCache shares this lock, so a flush is
        /// serialized with store operations.
        /// </summary>
        protected object CacheLock { get; private set; }
        protected ICache<TKey, TConcept> Cache { get; private set; }
        /// <summary>
        /// Taken shared by gets, persists and cacheable queries, and exclusively by deletes.
        /// </summary>
        protected SharedExclusiveLock DeleteLock { get; private set; }
        /// <summary>
        /// Per-key locks, so that two persists of the same ID do not interleave their write and
        /// their re-read.
        /// </summary>
        private LockDictionary<TKey> _rowLock = new LockDictionary<TKey>();

        public CachingStore(IStore<TConcept, TKey> innerStore, ICache<TKey, TConcept> cache, IQueryCache<TConcept, TKey> queryCache, bool clone = false)
        {
            _innerStore = innerStore;
            Cache = cache;

            CacheLock = new object();
            DeleteLock = new SharedExclusiveLock();

            _queryCache = queryCache;
            // Lets the query cache set up its indexes on Cache before any item is stored.
            _queryCache.AddIndexes(Cache);

            // Keeps the query cache informed when Cache drops an item on its own.
            Cache.OnEviction += OnCacheEviction;

            _clone = clone;
        }

        public TConcept Get(TKey key)
        {
            using (DeleteLock.GetSharedLock())
            {
                // Returns null both when the key is absent and when only a partially loaded copy
                // is cached.
                var cachedItem = LockedGetFromCache(key);
                if (cachedItem != null)
                {
                    return cachedItem;
                }
                else
                {
                    var repositoryItem = _innerStore.Get(key);
                    if (repositoryItem != null)
                    {
                        // If another thread cached a complete copy in the meantime, that copy wins
                        // and the fetched one is dropped.
                        repositoryItem = LockedCheckAndSetInCache(repositoryItem);
                    }
                    return repositoryItem;
                }
            }
        }

        public List<TConcept> Get(IEnumerable<TKey> keys)
        {
            using (DeleteLock.GetSharedLock())
            {
                // Duplicate keys are looked up only once. For example, keys [1,2,1] with only 1
                // cached becomes [1,2]; 2 is fetched, and the result is [item1, item2]: cache hits
                // first, then fetched items.
                var itemAndCacheLocations = LockedGetFromCache(keys.Distinct());
                var items = new List<TConcept>(itemAndCacheLocations.Select(p => p.Value).Where(c => c != null));

                if (itemAndCacheLocations.Any(p => p.Value == null))
                {
                    var concepts = _innerStore.Get(itemAndCacheLocations.Where(p => p.Value == null).Select(p => p.Key));
                    // AddRange enumerates the lazy iterator here, so CacheLock is taken and
                    // released inside this call, still under the shared DeleteLock.
                    items.AddRange(LockedCheckAndSetInCache(concepts));
                }

                return items;
            }
        }

        public MutationResult<TKey> Persist(TConcept t)
        {
            using (DeleteLock.GetSharedLock())
            {
                using (GetPersistLock(t.ToEnumerable()))
                {
                    var result = _innerStore.Persist(t);
                    // Re-reads the row, so that the cache holds the inner store's version rather
                    // than the caller's object. The write overwrites any cached entry, partial or
                    // not.
                    t = _innerStore.Get(result.ID);
                    LockedSetInCache(t);
                    return result;
                }
            }
        }

        public List<MutationResult<TKey>> Persist(IEnumerable<TConcept> ts)
        {
            using (DeleteLock.GetSharedLock())
            {
                using (GetPersistLock(ts))
                {
                    var results = _innerStore.Persist(ts);
                    var mergedTs = _innerStore.Get(results.Select(r => r.ID).Distinct());
                    // Skips taking CacheLock when none of the persisted IDs could be read back.
                    if (mergedTs.Count > 0)
                    {
                        LockedSetInCache(mergedTs);
                    }
                    return results;
                }
            }
        }

        public MutationResult<TKey> Delete(TKey key)
        {
            using (DeleteLock.GetExclusiveLock())
            {
                // The cache entry is removed first, under the exclusive lock, so no reader can
                // refill it from the inner store before the row is deleted there.
                lock (CacheLock)
                {
                    Cache.Remove(key);
                }

                return _innerStore.Delete(key);
            }
        }

        public List<MutationResult<TKey>> Delete(IEnumerable<TKey> keys)
        {
            using (DeleteLock.GetExclusiveLock())
            {
                lock (CacheLock)
                {
                    foreach (var key in keys)
                    {
                        Cache.Remove(key);
                    }
                }
                return _innerStore.Delete(keys);
            }
        }

        public List<TConcept> Query(IEnumerable<IQueryFilter> filters, PartialLoadingDirective<TConcept> loadingDirective)
        {
            // Filters are validated before any lock is taken.
            foreach (var filter in filters)
            {
                filter.Validate();
            }

            using (DeleteLock.GetSharedLock())
            {
                // Queries the query cache declines to handle go straight to the inner store, and
                // their results are neither cached nor cloned.
                if (!_queryCache.ShouldCache(filters))
                {
                    return _innerStore.Query(filters, loadingDirective);
                }

                var queryCriteria = _queryCache.GetQueryCriteria(filters);
                lock (CacheLock)
                {
                    // A cached answer is computed by running the criteria's cache query against
                    // Cache. The result is trimmed or copied to the caller's directive.
                    if (_queryCache.IsCached(queryCriteria, loadingDirective))
                    {
                        // this get should always succeed because the query criteria is set to true in the cache and we hold the read lock on the DeleteLock
                        return CloneInPlace(new List<TConcept>(queryCriteria.GetCacheQuery().Invoke(Cache)), loadingDirective);
                    }
                }

                // The inner query runs with the directive the query cache derives from the
                // caller's. That derived directive is what gets recorded as cached. The caller
                // still receives items shaped by its own directive.
                var relaxedDirective = _queryCache.IncludeRequiredProperties(loadingDirective, queryCriteria);

                var concepts = _innerStore.Query(filters, relaxedDirective);

                // For example, with a capacity of 100 and 150 results, nothing is cached and the
                // query is not marked as cached, so a later call queries the inner store again.
                if (concepts.Count <= Cache.GetCapacity()) // can't cache the collection if it's too large
                {
                    //Cache all of the new concepts
                    lock (CacheLock)
                    {
                        foreach (var concept in concepts)
                        {
                            TConcept cachedConcept;
                            // A complete cached entry is kept as it is. Only partial entries are
                            // merged with the new data.
                            if (Cache.TryGetValue(concept.ID.Value, out cachedConcept))
                            {
                                // If we do have a cached concept and it is partially loaded we need to update cache with complete
                                if (cachedConcept.IsPartiallyLoaded)
                                {
                                    var mergedConcept = GetMergedItem(cachedConcept, concept, relaxedDirective);

                                    Cache.Set(concept.ID.Value, mergedConcept);
                                }
                            }
                            else
                            {
                                Cache.Set(concept.ID.Value, concept);
                            }
                        }

                        // The query is marked as cached only after every item is in Cache, in the
                        // same lock hold, which is what lets the IsCached branch rely on Cache.
                        _queryCache.SetAsCached(queryCriteria, relaxedDirective);
                    }
                }
                // With an all-inclusive directive and _clone false, the caller receives the same
                // instances that were just stored in Cache.
                return CloneInPlace(concepts, loadingDirective);
            }
        }

        public PagedResult<TConcept> Query(IEnumerable<IQueryFilter> filters, PartialLoadingDirective<TConcept> loadingDirective, SortingDirective<TConcept> sortingDirective, int offset, int limit)
        {
            // Paged and sorted queries always bypass both caches.
            return _innerStore.Query(filters, loadingDirective, sortingDirective, offset, limit);
        }

        protected virtual IDisposable GetPersistLock(IEnumerable<TConcept> concepts)
        {
            // Concepts without an ID get no lock. The key comparer is passed on to the lock
            // dictionary.
            return _rowLock.GetLocks(concepts.Where(c => c.ID != null).Select(c => c.ID.Value), Comparer<TKey>.Default);
        }

        protected TConcept LockedCheckAndSetInCache(TConcept concept)
        {
            lock (CacheLock)
            {
                TConcept cachedItem;
                // A complete cached item takes precedence; an absent or partial entry is replaced
                // by the concept passed in.
                if (Cache.TryGetValue(concept.ID.Value, out cachedItem) && !cachedItem.IsPartiallyLoaded)
                {
                    return Clone(cachedItem);
                }
                else
                {
                    Cache.Set(concept.ID.Value, concept);
                }
            }

            return Clone(concept);
        }

        /// <summary>
        /// This is an iterator: nothing runs and no lock is taken until it is enumerated. CacheLock
        /// is then held until enumeration finishes or the enumerator is disposed.
        /// </summary>
        protected IEnumerable<TConcept> LockedCheckAndSetInCache(IEnumerable<TConcept> concepts)
        {
            lock (CacheLock)
            {
                foreach (var concept in concepts)
                {
                    TConcept cachedItem;
                    if (Cache.TryGetValue(concept.ID.Value, out cachedItem) && !cachedItem.IsPartiallyLoaded)
                    {
                        yield return Clone(cachedItem);
                    }
                    else
                    {
                        Cache.Set(concept.ID.Value, concept);
                        yield return Clone(concept);
                    }
                }
            }
        }

        private TConcept LockedGetFromCache(TKey key)
        {
            lock (CacheLock)
            {
                TConcept value;
                if (Cache.TryGetValue(key, out value) && !value.IsPartiallyLoaded)
                {
                    return Clone(value);
                }
            }
            return default(TConcept);
        }

        private List<KeyValuePair<TKey, TConcept>> LockedGetFromCache(IEnumerable<TKey> keys)
        {
            lock (CacheLock)
            {
                // Holds one pair per key, in input order; a default value marks a miss for the
                // caller to fetch.
                var returnList = new List<KeyValuePair<TKey, TConcept>>();

                foreach (var key in keys)
                {
                    TConcept value;
                    if (Cache.TryGetValue(key, out value) && !value.IsPartiallyLoaded)
                    {
                        returnList.Add(new KeyValuePair<TKey, TConcept>(key, Clone(value)));
                    }
                    else
                    {
                        returnList.Add(new KeyValuePair<TKey, TConcept>(key, default(TConcept)));// mark that this piece of concept doesn't exist in the cache
                    }
                }

                return returnList;
            }
        }

        private void LockedSetInCache(TConcept concept)
        {
            lock (CacheLock)
            {
                Cache.Set(concept.ID.Value, concept);
            }
        }

        private void LockedSetInCache(IEnumerable<TConcept> concepts)
        {
            lock (CacheLock)
            {
                foreach (var concept in concepts)
                {
                    Cache.Set(concept.ID.Value, concept);
                }
            }
        }

        protected TConcept Clone(TConcept item)
        {
            // When cloning is off, the cached instance itself is returned.
            if (_clone)
            {
                return item.Clone();
            }
            return item;
        }

        protected void Clone(List<TConcept> items)
        {
            if (_clone)
            {
                for (var i = 0; i < items.Count; i++)
                {
                    items[i] = items[i].Clone();
                }
            }
        }

        /// <summary>
        /// Always clones to the directive, whatever _clone is set to, so partially loaded results
        /// are never the cached instances.
        /// </summary>
        protected void Clone(List<TConcept> items, PartialLoadingDirective<TConcept> directive)
        {
            for (var i = 0; i < items.Count; i++)
            {
                items[i] = items[i].Clone(directive);
            }
        }

        /// <summary>
        /// Changes the given list in place and returns that same list.
        /// </summary>
        private List<TConcept> CloneInPlace(List<TConcept> items, PartialLoadingDirective<TConcept> directive)
        {
            if (directive.IsAllInclusive())
            {
                Clone(items);
            }
            else
            {
                Clone(items, directive);
            }
            return items;
        }

        private TConcept GetMergedItem(TConcept existingItem, TConcept newItem, PartialLoadingDirective<TConcept> loadingDirective)
        {
            // A fully loaded new item simply replaces the cached one. Otherwise the two are
            // merged, and the result stays flagged as partial.
            if (loadingDirective.IsAllInclusive())
            {
                return newItem;
            }
            else
            {
                // There is partial loading happening, so we must do a merge
                var mergedConcept = existingItem.Merge(newItem, loadingDirective);
                mergedConcept.SetIsPartiallyLoaded();
                return mergedConcept;
            }
        }

        private void OnCacheEviction(ICache<TKey, TConcept> cache, KeyValuePair<TKey, TConcept> evictedItem)
        {
            // Passes the evicted item to the query cache.
            _queryCache.OnRemovedFromItemCache(evictedItem.Value);
        }

        /// <summary>
        /// Flush target for the item cache. It clears the query cache and the item cache together
        /// under the store's CacheLock, so no cached query outlives the items it depends on.
        /// </summary>
        class ManagedCache : ManagedCacheBase
        {
            private object _lock;
            private ICache<TKey, TConcept> _cache;
            private IQueryCache<TConcept, TKey> _queryCache;

            public ManagedCache(ICache<TKey, TConcept> cache, IQueryCache<TConcept, TKey> queryCache, object cacheLock)
                : base(typeof(TConcept).Name + "Cache", cache)
            {
                _lock = cacheLock;
                _cache = cache;
                _queryCache = queryCache;
            }

            public override bool IsStatic
            {
                get { return false; }
            }

            protected override void FlushCacheCore()
            {
                lock (_lock)
                {
                    _queryCache.Clear();
                    _cache.Clear();
                }
            }

        }

        public IEnumerable<IManagedCache> GetManagedCaches()
        {
            // Lazy: each enumeration yields a new wrapper for the item cache, followed by the
            // query cache's own managed caches, all sharing CacheLock.
            yield return new ManagedCache(Cache, _queryCache, CacheLock);
            foreach (var managedCache in _queryCache.GetManagedCaches(CacheLock))
            {
                yield return managedCache;
            }
        }

        // when a row is modified this clears it from the cache
        public void InvalidateEntry(TKey key)
        {
            // Takes only CacheLock, not DeleteLock. The query cache is notified only when an entry
            // was actually present.
            lock (CacheLock)
            {
                TConcept evictedItem;
                if (Cache.TryGetValue(key, out evictedItem))
                {
                    Cache.Remove(key);
                    _queryCache.OnRemovedFromItemCache(evictedItem);
                }
            }
        }
    }
}
