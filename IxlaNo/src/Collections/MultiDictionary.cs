using System;
using System.Collections.Generic;

namespace IxlaNo.Collections
{
    /// <summary>
    /// Maps each key to a list of values. A key stays present (possibly with no values) until
    /// Remove takes it out.
    /// </summary>
    public class MultiDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, List<TValue>> _values = new Dictionary<TKey, List<TValue>>();

        public void Add(TKey key, TValue value)
        {
            List<TValue> values;
            if (!_values.TryGetValue(key, out values))
            {
                values = new List<TValue>();
                _values.Add(key, values);
            }
            values.Add(value);
        }

        public bool ContainsKey(TKey key)
        {
            return _values.ContainsKey(key);
        }

        /// <summary>
        /// The key's own list, so it must not change while it is enumerated; a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        public IEnumerable<TValue> this[TKey key]
        {
            get { return _values[key]; }
        }

        /// <summary>
        /// Removes the first occurrence of value under key.
        /// </summary>
        public bool RemoveValue(TKey key, TValue value)
        {
            List<TValue> values;
            return _values.TryGetValue(key, out values) && values.Remove(value);
        }

        /// <summary>
        /// Removes the key with all its values.
        /// </summary>
        public bool Remove(TKey key)
        {
            return _values.Remove(key);
        }

        public int RemoveAll(TKey key, Predicate<TValue> match)
        {
            List<TValue> values;
            return _values.TryGetValue(key, out values) ? values.RemoveAll(match) : 0;
        }
    }
}
