/*
 * Wraps a cache so that code inside a System.Transactions transaction works against a
 * per-transaction state object, while code outside a transaction uses the wrapped cache directly.
 * Each state is created on first use, keyed by the transaction's local identifier, and gets every
 * named index registered so far replayed onto it. When a state reports completion, its hit and
 * miss counts are folded into this decorator's statistics and it is dropped from the dictionary.
 * Eviction events from the wrapped cache and from every state are re-raised through this object's
 * OnEviction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Transactions;

namespace IxlaNo.Caching
{
    /// <summary>
    /// Every read and write goes through GetCache, so the same call may reach the shared cache or
    /// the current transaction's state depending on Transaction.Current.
    /// </summary>
    public class TransactionalCacheDecorator<TKey, TValue> : ICache<TKey, TValue>, ICacheStatistics,
        IMultiIndexKeyValueStore<TKey, TValue>
    {
        #region IMultiIndexKeyValueStore<TKey,TValue> Members

        public bool ContainsKey(TKey key)
        {
            return GetCache().ContainsKey(key);
        }

        public TValue GetValue(TKey key)
        {
            return GetCache().GetValue(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return GetCache().TryGetValue(key, out value);
        }

        #endregion

        #region IMultiIndexKeyValueStore<TKey,TValue> Members

        public IEnumerable<TValue> Values
        {
            get { return GetCache().Values; }
        }

        #endregion

        #region IMultiIndexKeyValueStore<TKey,TValue> Members

        public IEnumerable<TKey> Keys
        {
            get { return GetCache().Keys; }
        }

        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return GetCache().GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetCache().GetEnumerator();
        }

        #endregion

        #region ICache<TKey,TValue> Members

        /// <summary>
        /// Nulls are rejected before routing; for value-type keys or values these checks can never
        /// fail.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            if (value == null)
                throw new ArgumentNullException("value");
            GetCache().Add(key, value);
        }

        public void Clear()
        {
            GetCache().Clear();
        }

        public bool Remove(TKey key)
        {
            return GetCache().Remove(key);
        }

        public void Update(TKey key, TValue value)
        {
            GetCache().Update(key, value);
        }

        public void Set(TKey key, TValue value)
        {
            GetCache().Set(key, value);
        }

        /// <summary>
        /// Raised for evictions from the wrapped cache and from any transaction state alike.
        /// </summary>
        public event Action<ICache<TKey, TValue>, KeyValuePair<TKey, TValue>> OnEviction;

        private void FireOnEvictionEvent(ICache<TKey, TValue> cache, KeyValuePair<TKey, TValue> evictedItem)
        {
            if (OnEviction != null)
                OnEviction(cache, evictedItem);
        }

        #endregion

        #region IMultiIndexProvider<TValue> Members

        public bool ContainsNamedIndexKey<TIndexType>(string name, TIndexType key)
        {
            return GetCache().ContainsNamedIndexKey<TIndexType>(name, key);
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap)
            where TIndexType : IEquatable<TIndexType>
        {
            // The index is recorded so that transaction states created later get it; states
            // already alive at this point are not updated.
            _transactionStateInitActions.Add((s) => s.AddUniqueNamedIndex(name, indexMap));
            _cache.AddUniqueNamedIndex(name, indexMap);
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap,
            IEqualityComparer<TIndexType> comparer)
        {
            _transactionStateInitActions.Add((s) => s.AddUniqueNamedIndex(name, indexMap, comparer));
            _cache.AddUniqueNamedIndex(name, indexMap, comparer);
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap)
            where TIndexType : IEquatable<TIndexType>
        {
            _transactionStateInitActions.Add((s) => s.AddNonUniqueNamedIndex(name, indexMap));
            _cache.AddNonUniqueNamedIndex(name, indexMap);
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap,
            IEqualityComparer<TIndexType> comparer)
        {
            _transactionStateInitActions.Add((s) => s.AddNonUniqueNamedIndex(name, indexMap, comparer));
            _cache.AddNonUniqueNamedIndex(name, indexMap, comparer);
        }

        public List<TValue> GetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            return GetCache().GetByNonUniqueNamedIndex(name, indexValue);
        }

        public TValue GetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            return GetCache().GetByUniqueNamedIndex(name, indexValue);
        }

        public bool TryGetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out TValue value)
        {
            return GetCache().TryGetByUniqueNamedIndex(name, indexValue, out value);
        }

        public bool TryGetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out List<TValue> values)
        {
            return GetCache().TryGetByNonUniqueNamedIndex(name, indexValue, out values);
        }

        #endregion

        #region TransactionalCacheDecorator Methods/Properties

        private ICache<TKey, TValue> _cache;
        private CacheStatistics _transactionCacheStatistics;

        /// <summary>
        /// Subscribes to the wrapped cache's evictions and sizes the merged statistics by the
        /// wrapped cache's capacity.
        /// </summary>
        public TransactionalCacheDecorator(ICache<TKey, TValue> cache)
        {
            _cache = cache;
            _transactionCacheStatistics = new CacheStatistics(_cache.GetCapacity());
            _cache.OnEviction += FireOnEvictionEvent;
        }

        public long GetResidentObjectCount()
        {
            return _cache.GetResidentObjectCount();
        }

        public long GetEvictionCount()
        {
            return _cache.GetEvictionCount();
        }

        /// <summary>
        /// Counts from transactions still in progress are not included until their state reports
        /// completion.
        /// </summary>
        public long GetHitCount()
        {
            return _cache.GetHitCount() + _transactionCacheStatistics.GetHitCount();
        }

        public long GetMissCount()
        {
            return _cache.GetMissCount() + _transactionCacheStatistics.GetMissCount();
        }

        public long GetCapacity()
        {
            return _cache.GetCapacity();
        }

        /// <summary>
        /// Clears the wrapped cache's counters and the counts merged from finished transactions.
        /// </summary>
        public void ClearUsageStatistics()
        {
            _cache.ClearUsageStatistics();
            _transactionCacheStatistics.ClearUsageStatistics();
        }

        /// <summary>
        /// Outside a transaction the shared cache is used directly; inside one, the transaction's
        /// own state is used.
        /// </summary>
        private IMultiIndexKeyValueStore<TKey, TValue> GetCache()
        {
            if (System.Transactions.Transaction.Current == null)
                return _cache;
            return GetTransactionState();
        }

        /// <summary>
        /// Creation and lookup share the dictionary lock with the completion handler, so a state
        /// cannot be created and removed at the same time.
        /// </summary>
        private TransactionState<TKey, TValue> GetTransactionState()
        {
            lock (GetStateDictionaryLock())
            {
                string tranId = System.Transactions.Transaction.Current.TransactionInformation.LocalIdentifier;
                if (!this._stateDictionary.ContainsKey(tranId))
                {
                    var state = new TransactionState<TKey, TValue>(_cache);
                    // Replays index registrations in their original order so the new state
                    // supports the same named lookups as the wrapped cache.
                    this._transactionStateInitActions.ForEach((a) => a(state));
                    state.OnTransactionComplete += TransactionState_OnTransactionComplete;
                    state.OnEviction += FireOnEvictionEvent;
                    this._stateDictionary.Add(tranId, state);
                }

                return this._stateDictionary[tranId];
            }
        }

        /// <summary>
        /// Live transaction states, keyed by the transaction's LocalIdentifier.
        /// </summary>
        private Dictionary<string, TransactionState<TKey, TValue>> _stateDictionary =
            new Dictionary<string, TransactionState<TKey, TValue>>();

        /// <summary>
        /// Index registrations in call order, replayed on each new transaction state.
        /// </summary>
        private List<Action<TransactionState<TKey, TValue>>> _transactionStateInitActions =
            new List<Action<TransactionState<TKey, TValue>>>();

        /// <summary>
        /// Merges a finished transaction's counters and forgets its state; a later use of the same
        /// identifier would create a fresh state.
        /// </summary>
        public void TransactionState_OnTransactionComplete(object sender, string transactionID,
            CacheStatistics cacheStatistics)
        {
            lock (GetStateDictionaryLock())
            {
                // Counters only increase one step at a time, so 3 hits in the transaction become 3
                // RegisterHit calls.
                for (int i = 0; i < cacheStatistics.GetHitCount(); i++)
                {
                    _transactionCacheStatistics.RegisterHit();
                }
                for (int i = 0; i < cacheStatistics.GetMissCount(); i++)
                {
                    _transactionCacheStatistics.RegisterMiss();
                }
                _stateDictionary.Remove(transactionID);
            }
        }

        private object _stateDictionaryLockObject = new object();
        private object _transactionCacheStatisticsLockObject = new object();

        private object GetStateDictionaryLock()
        {
            return _stateDictionaryLockObject;
        }

        private object GetTransactionCacheStatisticsLock()
        {
            return _transactionCacheStatisticsLockObject;
        }

        #endregion
    }
}
