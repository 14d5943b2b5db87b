using IxlaNo.Collections;
using IxlaNo.Data;
using IxlaNo.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.Caching
{
    /// <summary>
    /// Cache keyed by primary key that also answers lookups by natural key through a unique
    /// secondary index on the cache. Persists lock per natural key so concurrent upserts of the
    /// same natural key are serialized.
    /// </summary>
    public class CachingNaturalKeyedStore<TConcept, TKey, TNaturalKey>
        : CachingStore<TConcept, TKey>, INaturalKeyedStore<TConcept, TKey, TNaturalKey>
            where TConcept : IKeyedConcept<TKey>, INaturalKeyedConcept<TNaturalKey>, ICloneable<TConcept>, IPartialLoadable<TConcept>, new()
            where TKey : struct, IEquatable<TKey>
            where TNaturalKey : IEquatable<TNaturalKey>, IComparable<TNaturalKey>
    {
        private INaturalKeyedStore<TConcept, TKey, TNaturalKey> _innerStore;

        private const string _naturalKeyIndexName = "NaturalKey";

        /// <summary>
        /// We expose an API through the store that allows retreival of a concept by NaturalKey.  To make sure an instances
        /// hit's on this API always have the most recent data, we need to lock when both deleting a concept and updating
        /// all NaturalKeyedStore instances, and also lock when a NaturalKeyedStore instance upsert is retreiving
        /// the most recent data (from inner store or from another upsert call).  The delete case is handled by
        /// the DeleteLock in the CachingStore.
        /// </summary>
        private LockDictionary<TNaturalKey> _naturalKeyLock = new LockDictionary<TNaturalKey>();

        public CachingNaturalKeyedStore(
            INaturalKeyedStore<TConcept, TKey, TNaturalKey> innerStore,
            ICache<TKey, TConcept> cache,
            IQueryCache<TConcept, TKey> queryCache,
            bool clone = false)
            : base(innerStore, cache, queryCache, clone)
        {
            _innerStore = innerStore;
            ((IMultiIndexProvider<TConcept>)Cache).AddUniqueNamedIndex(_naturalKeyIndexName, c => c.NaturalKey);
        }

        //
        // INaturalKeyedStore
        //
        public TConcept Get(TNaturalKey key)
        {
            // The shared delete lock keeps a delete from removing the concept between the cache
            // miss, the inner read and the cache write.
            using (DeleteLock.GetSharedLock())
            {
                var result = LockedGetFromCache(key);
                if (result != null)
                {
                    return result;
                }

                // A miss or a partially loaded cached entry both fall through to the inner store.
                result = _innerStore.Get(key);
                if (result != null)
                {
                    // The result passed back comes from LockedCheckAndSetInCache rather than the
                    // raw inner-store value.
                    result = LockedCheckAndSetInCache(result);
                }

                return result;
            }
        }

        public List<TConcept> Get(IEnumerable<TNaturalKey> keys)
        {
            // Remove duplicates
            keys = keys.Distinct();

            using (DeleteLock.GetSharedLock())
            {
                // First read from cache where possible
                var cacheResults = LockedGetFromCache(keys);

                // Results are not in input order: cache hits come first, inner-store results are
                // appended after.
                var result = new List<TConcept>(cacheResults.Select(p => p.Value).Where(c => c != null));

                // Now store any missing results
                if (cacheResults.Any(p => p.Value == null))
                {
                    // Only the natural keys that missed are sent to the inner store, so an all-hit
                    // call never touches it.
                    var innerStoreResults = _innerStore.Get(
                        cacheResults
                            .Where(p => p.Value == null)
                            .Select(p => p.Key));

                    result.AddRange(
                        LockedCheckAndSetInCache(
                            innerStoreResults
                            .Where(c => c != null)));
                }

                return result;
            }
        }

        //
        // CachingStore
        //
        protected override IDisposable GetPersistLock(IEnumerable<TConcept> concepts)
        {
            // Natural keys are locked in default sort order, so two persists sharing several keys
            // take them in the same order and cannot deadlock each other.
            return _naturalKeyLock.GetLocks(concepts.Select(c => c.NaturalKey), Comparer<TNaturalKey>.Default);
        }

        //
        // Private
        //
        private TConcept LockedGetFromCache(TNaturalKey naturalKey)
        {
            lock (CacheLock)
            {
                TConcept result;
                // A partially loaded entry counts as a miss, so callers never get an incomplete
                // concept from this API.
                if (Cache.TryGetByUniqueNamedIndex(_naturalKeyIndexName, naturalKey, out result) &&
                    !result.IsPartiallyLoaded)
                {
                    // The clone is made while CacheLock is held, so no other thread changes the
                    // entry mid-copy.
                    return Clone(result);
                }

                return default(TConcept);
            }
        }

        /// <summary>
        /// Returns one pair per input key in input order, with default(TConcept) marking each miss
        /// for the caller to fill.
        /// </summary>
        private List<KeyValuePair<TNaturalKey, TConcept>> LockedGetFromCache(IEnumerable<TNaturalKey> naturalKeys)
        {
            lock (CacheLock)
            {
                var result = new List<KeyValuePair<TNaturalKey, TConcept>>();
                foreach (var naturalKey in naturalKeys)
                {
                    TConcept c;
                    if (Cache.TryGetByUniqueNamedIndex(_naturalKeyIndexName, naturalKey, out c) &&
                        !c.IsPartiallyLoaded)
                    {
                        result.Add(new KeyValuePair<TNaturalKey, TConcept>(naturalKey, Clone(c)));
                    }
                    else
                    {
                        result.Add(new KeyValuePair<TNaturalKey, TConcept>(naturalKey, default(TConcept)));
                    }
                }
                return result;
            }
        }
    }
}
