using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace IxlaNo.Caching
{
    /// <summary>
    /// The cache as seen by one ambient transaction: the shared cache's entries together with the
    /// transaction's own writes, less what it removed or cleared. Only the writes and removals are
    /// held here, so the shared cache is left untouched meanwhile. When the transaction commits
    /// they are applied to the shared cache; when it does not, its own entries are reported through
    /// OnEviction, so no query stays marked as cached without them. On any outcome
    /// OnTransactionComplete reports the transaction's hit and miss counts.
    /// </summary>
    public class TransactionState<TKey, TValue> : IMultiIndexKeyValueStore<TKey, TValue>
    {
        private ICache<TKey, TValue> _cache;
        private MultiIndexKeyValueStore<TKey, TValue> _store = new MultiIndexKeyValueStore<TKey, TValue>();
        private HashSet<TKey> _removedKeys = new HashSet<TKey>();
        private bool _cleared;
        private HashSet<string> _uniqueIndexNames = new HashSet<string>();
        private CacheStatistics _cacheStatistics;
        private string _transactionID;

        public event TransactionCompleteEventHandler OnTransactionComplete;

        public event Action<ICache<TKey, TValue>, KeyValuePair<TKey, TValue>> OnEviction;

        public TransactionState(ICache<TKey, TValue> cache)
        {
            _cache = cache;
            _cacheStatistics = new CacheStatistics(cache.GetCapacity());
            _transactionID = Transaction.Current.TransactionInformation.LocalIdentifier;
            Transaction.Current.TransactionCompleted += Transaction_TransactionCompleted;
        }

        public bool ContainsKey(TKey key)
        {
            return _store.ContainsKey(key) || (IsShared(key) && _cache.ContainsKey(key));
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
            // A read of the shared cache is counted there, so each read is counted once.
            if (IsShared(key))
                return _cache.TryGetValue(key, out value);
            _cacheStatistics.RegisterMiss();
            return false;
        }

        public IEnumerable<TValue> Values
        {
            get { return VisibleEntries().Select(e => e.Value); }
        }

        public IEnumerable<TKey> Keys
        {
            get { return VisibleEntries().Select(e => e.Key); }
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return VisibleEntries().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return VisibleEntries().GetEnumerator();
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
            bool seen = ContainsKey(key);
            _removedKeys.Add(key);
            _store.Remove(key);
            return seen;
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
            TValue value;
            List<TValue> values;
            return _uniqueIndexNames.Contains(name)
                ? TryGetByUniqueNamedIndex(name, key, out value)
                : TryGetByNonUniqueNamedIndex(name, key, out values);
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap)
            where TIndexType : IEquatable<TIndexType>
        {
            _store.AddUniqueNamedIndex(name, indexMap);
            _uniqueIndexNames.Add(name);
        }

        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap,
            IEqualityComparer<TIndexType> comparer)
        {
            _store.AddUniqueNamedIndex(name, indexMap, comparer);
            _uniqueIndexNames.Add(name);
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
            List<TValue> values;
            if (TryGetByNonUniqueNamedIndex(name, indexValue, out values)) return values;
            throw new KeyNotFoundException();
        }

        public TValue GetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            TValue value;
            if (TryGetByUniqueNamedIndex(name, indexValue, out value)) return value;
            throw new KeyNotFoundException();
        }

        /// <summary>
        /// The transaction's own entry comes first; the shared cache's counts only while the
        /// transaction has not written, removed or cleared its key.
        /// </summary>
        public bool TryGetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out TValue value)
        {
            if (_store.TryGetByUniqueNamedIndex(name, indexValue, out value))
                return true;
            if (_cache.TryGetByUniqueNamedIndex(name, indexValue, out value) && VisibleShared(new[] { value }).Count > 0)
                return true;
            value = default(TValue);
            return false;
        }

        public bool TryGetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out List<TValue> values)
        {
            List<TValue> shared;
            if (!_store.TryGetByNonUniqueNamedIndex(name, indexValue, out values))
                values = new List<TValue>();
            if (_cache.TryGetByNonUniqueNamedIndex(name, indexValue, out shared))
                values.AddRange(VisibleShared(shared));
            if (values.Count > 0)
                return true;
            values = null;
            return false;
        }

        /// <summary>
        /// A shared entry is seen unless the transaction cleared the cache or wrote or removed its key.
        /// </summary>
        private bool IsShared(TKey key)
        {
            return !_cleared && !_removedKeys.Contains(key) && !_store.ContainsKey(key);
        }

        private IEnumerable<KeyValuePair<TKey, TValue>> VisibleEntries()
        {
            return _store.Concat(_cache.Where(e => IsShared(e.Key)));
        }

        private List<TValue> VisibleShared(IEnumerable<TValue> sharedValues)
        {
            var hidden = new HashSet<TValue>(_cache.Where(e => !IsShared(e.Key)).Select(e => e.Value));
            return sharedValues.Where(v => !hidden.Contains(v)).ToList();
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
            else if (OnEviction != null)
            {
                foreach (var entry in _store)
                {
                    OnEviction(_cache, entry);
                }
            }

            if (OnTransactionComplete != null)
                OnTransactionComplete(this, _transactionID, _cacheStatistics);
        }
    }
}
