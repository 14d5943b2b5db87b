using System;
using System.Collections;
using System.Collections.Generic;
using System.Transactions;

namespace IxlaNo.Caching
{
    /// <summary>
    /// The cache as seen by one ambient transaction. It starts empty and holds only what the
    /// transaction reads and writes, so the shared cache is left untouched meanwhile. When the
    /// transaction commits its removals and entries are applied to the shared cache; on any outcome
    /// OnTransactionComplete reports the transaction's hit and miss counts.
    /// </summary>
    public class TransactionState<TKey, TValue> : IMultiIndexKeyValueStore<TKey, TValue>
    {
        private ICache<TKey, TValue> _cache;
        private MultiIndexKeyValueStore<TKey, TValue> _store = new MultiIndexKeyValueStore<TKey, TValue>();
        private HashSet<TKey> _removedKeys = new HashSet<TKey>();
        private bool _cleared;
        private CacheStatistics _cacheStatistics;
        private string _transactionID;

        public event TransactionCompleteEventHandler OnTransactionComplete;

        public TransactionState(ICache<TKey, TValue> cache)
        {
            _cache = cache;
            _cacheStatistics = new CacheStatistics(cache.GetCapacity());
            _transactionID = Transaction.Current.TransactionInformation.LocalIdentifier;
            Transaction.Current.TransactionCompleted += Transaction_TransactionCompleted;
        }

        public bool ContainsKey(TKey key)
        {
            return _store.ContainsKey(key);
        }

        public TValue GetValue(TKey key)
        {
            TValue value;
            if (TryGetValue(key, out value)) return value;
            throw new KeyNotFoundException();
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (_store.TryGetValue(key, out value))
            {
                _cacheStatistics.RegisterHit();
                return true;
            }
            _cacheStatistics.RegisterMiss();
            return false;
        }

        public IEnumerable<TValue> Values
        {
            get { return _store.Values; }
        }

        public IEnumerable<TKey> Keys
        {
            get { return _store.Keys; }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _store.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _store.GetEnumerator();
        }

        public void Add(TKey key, TValue value)
        {
            _store.Add(key, value);
            _removedKeys.Remove(key);
        }

        /// <summary>
        /// Clearing in the transaction clears the shared cache on commit.
        /// </summary>
        public void Clear()
        {
            _store.Clear();
            _removedKeys.Clear();
            _cleared = true;
        }

        /// <summary>
        /// The key is noted even when this state does not hold it, so the commit also removes it
        /// from the shared cache.
        /// </summary>
        public bool Remove(TKey key)
        {
            _removedKeys.Add(key);
            return _store.Remove(key);
        }

        public void Update(TKey key, TValue value)
        {
            _store.Update(key, value);
            _removedKeys.Remove(key);
        }

        public void Set(TKey key, TValue value)
        {
            _store.Set(key, value);
            _removedKeys.Remove(key);
        }

        public bool ContainsNamedIndexKey<TIndexType>(string name, TIndexType key)
        {
            return _store.ContainsNamedIndexKey(name, key);
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap)
            where TIndexType : IEquatable<TIndexType>
        {
            _store.AddUniqueNamedIndex(name, indexMap);
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap,
            IEqualityComparer<TIndexType> comparer)
        {
            _store.AddUniqueNamedIndex(name, indexMap, comparer);
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap)
            where TIndexType : IEquatable<TIndexType>
        {
            _store.AddNonUniqueNamedIndex(name, indexMap);
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap,
            IEqualityComparer<TIndexType> comparer)
        {
            _store.AddNonUniqueNamedIndex(name, indexMap, comparer);
        }

        public List<TValue> GetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            return _store.GetByNonUniqueNamedIndex(name, indexValue);
        }

        public TValue GetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            return _store.GetByUniqueNamedIndex(name, indexValue);
        }

        public bool TryGetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out TValue value)
        {
            return _store.TryGetByUniqueNamedIndex(name, indexValue, out value);
        }

        public bool TryGetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out List<TValue> values)
        {
            return _store.TryGetByNonUniqueNamedIndex(name, indexValue, out values);
        }

        /// <summary>
        /// A rolled back or aborted transaction's entries are dropped with this state.
        /// </summary>
        private void Transaction_TransactionCompleted(object sender, TransactionEventArgs e)
        {
            if (e.Transaction.TransactionInformation.Status == TransactionStatus.Committed)
            {
                if (_cleared)
                    _cache.Clear();
                foreach (var key in _removedKeys)
                {
                    _cache.Remove(key);
                }
                foreach (var entry in _store)
                {
                    _cache.Set(entry.Key, entry.Value);
                }
            }

            if (OnTransactionComplete != null)
                OnTransactionComplete(this, _transactionID, _cacheStatistics);
        }
    }
}
