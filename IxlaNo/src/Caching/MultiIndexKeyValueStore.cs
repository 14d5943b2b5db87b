/*
 * Keeps values in a primary dictionary and mirrors each value into named secondary indexes whose
 * keys are computed from the value. A unique index holds one value per key, and a non-unique index
 * holds a linked list of values per key. Every value lives in a Node owned by the primary
 * dictionary, and each non-unique index records its linked-list node in one ListNodes slot so
 * removal needs no search. All indexes must be registered while the store is empty. Add, Update
 * and Set all go through AddNode and RemoveInternal, which keep every index in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.Caching
{
    public class MultiIndexKeyValueStore<TKey, TValue> : IMultiIndexKeyValueStore<TKey, TValue>
    {
        /// <summary>
        /// Wraps one stored value together with one linked-list node per non-unique index; a slot
        /// is null while the value is not in that index.
        /// </summary>
        private class Node
        {
            public TValue Item;
            /// <summary>
            /// Sized to the number of non-unique indexes when the node is made, and each such index
            /// reads and writes only its own _linkIndex slot.
            /// </summary>
            public LinkedListNode<TValue>[] ListNodes;

            public Node(TValue item, int numLinks)
            {
                Item = item;
                ListNodes = new LinkedListNode<TValue>[numLinks];
            }
        }

        private Dictionary<TKey, Node> _primaryIndex;
        private Dictionary<string, ISecondaryIndex> _secondaryIndices = new Dictionary<string, ISecondaryIndex>();
        /// <summary>
        /// Counts the non-unique indexes. Each new index takes the current count as its slot
        /// number, so slots run 0, 1, 2 in registration order, and new Nodes get arrays of this
        /// size.
        /// </summary>
        private int _numNonUniqueIndices;

        private interface ISecondaryIndex
        {
            void Add(Node node);
            void Remove(Node node);
            void Clear();
        }

        /// <summary>
        /// Typed view used by ContainsNamedIndexKey, which casts directly; querying with a key type
        /// other than the one given at registration throws InvalidCastException.
        /// </summary>
        private interface ISecondaryIndex<TIndex> : ISecondaryIndex
        {
            bool ContainsKey(TIndex key);
        }

        private class UniqueSecondaryIndex<TIndex> : ISecondaryIndex<TIndex>
        {
            private Dictionary<TIndex, Node> _index;
            private Func<TValue, TIndex> _keyMap;

            /// <summary>
            /// Without a comparer, the dictionary uses the default equality for the index type.
            /// </summary>
            public UniqueSecondaryIndex(Func<TValue, TIndex> keyMap, IEqualityComparer<TIndex> comparer = null)
            {
                _keyMap = keyMap;
                if (comparer == null)
                {
                    _index = new Dictionary<TIndex, Node>();
                }
                else
                {
                    _index = new Dictionary<TIndex, Node>(comparer);
                }
            }

            public void Add(Node node)
            {
                var key = _keyMap(node.Item);
                // Dictionary.Add throws if another value already maps to this index key; AddNode
                // then takes the node out again.
                _index.Add(key, node);
            }

            /// <summary>
            /// Recomputes the index key from node.Item, so callers must remove a node before
            /// changing its Item. Update and Set do this by calling RemoveInternal before assigning
            /// the new value.
            /// </summary>
            public void Remove(Node node)
            {
                var key = _keyMap(node.Item);
                _index.Remove(key);
            }

            public bool ContainsKey(TIndex key)
            {
                return _index.ContainsKey(key);
            }

            /// <summary>
            /// Throws KeyNotFoundException when no value maps to the key; TryGet is the
            /// non-throwing form.
            /// </summary>
            public TValue Get(TIndex key)
            {
                return _index[key].Item;
            }

            public bool TryGet(TIndex key, out TValue item)
            {
                Node node;
                if (_index.TryGetValue(key, out node))
                {
                    item = node.Item;
                    return true;
                }
                else
                {
                    item = default(TValue);
                    return false;
                }
            }

            public void Clear()
            {
                _index.Clear();
            }
        }

        private class NonUniqueSecondaryIndex<TIndex> : ISecondaryIndex<TIndex>
        {
            private Dictionary<TIndex, LinkedList<TValue>> _index;
            private Func<TValue, TIndex> _keyMap;
            /// <summary>
            /// The slot in each Node.ListNodes that holds this index's list node.
            /// </summary>
            public int _linkIndex;

            public NonUniqueSecondaryIndex(Func<TValue, TIndex> keyMap, int linkIndex, IEqualityComparer<TIndex> comparer = null)
            {
                _keyMap = keyMap;
                _linkIndex = linkIndex;
                if (comparer == null)
                {
                    _index = new Dictionary<TIndex, LinkedList<TValue>>();
                }
                else
                {
                    _index = new Dictionary<TIndex, LinkedList<TValue>>(comparer);
                }
            }

            public void Add(Node node)
            {
                var key = GetKeyForNode(node);
                // AddFirst puts the newest value at the head, so Get returns the most recently
                // added values first.
                var listNode = FindOrCreateList(key).AddFirst(node.Item);
                node.ListNodes[_linkIndex] = listNode;
            }

            private LinkedList<TValue> FindOrCreateList(TIndex key)
            {
                LinkedList<TValue> linkedList;
                if (!_index.TryGetValue(key, out linkedList))
                {
                    linkedList = new LinkedList<TValue>();
                    _index[key] = linkedList;
                }

                return linkedList;
            }

            /// <summary>
            /// A list of one item holds only the node being removed, so the whole key is dropped
            /// instead of leaving an empty list behind.
            /// </summary>
            private bool ShouldRemoveList(LinkedList<TValue> list)
            {
                return list.Count == 1;
            }

            private TIndex GetKeyForNode(Node node)
            {
                return _keyMap(node.Item);
            }

            public void Remove(Node node)
            {
                // Finds the entry through the stored list node rather than the key map, so removal
                // takes constant time without searching the list. The key is recomputed only when
                // the whole list goes.
                var listNode = node.ListNodes[_linkIndex];
                var list = listNode.List;
                if (ShouldRemoveList(list))
                {
                    var key = GetKeyForNode(node);
                    _index.Remove(key);
                }
                else
                {
                    list.Remove(listNode);
                }
                // Clearing the slot lets a reused Node, as in Update and Set, be added again with
                // a fresh list node.
                ClearNode(node);
            }

            public bool ContainsKey(TIndex key)
            {
                return _index.ContainsKey(key);
            }

            public List<TValue> Get(TIndex key)
            {
                // Returns a new List copied from the linked list, so callers can change it without
                // affecting the index.
                return GetItems(_index[key]);
            }

            public bool TryGet(TIndex key, out List<TValue> items)
            {
                LinkedList<TValue> linkedList;
                if (_index.TryGetValue(key, out linkedList))
                {
                    items = GetItems(linkedList);
                    return true;
                }
                else
                {
                    items = null;
                    return false;
                }
            }

            public void Clear()
            {
                _index.Clear();
            }

            private List<TValue> GetItems(LinkedList<TValue> linkedList)
            {
                var items = new List<TValue>(linkedList.Count);
                items.AddRange(linkedList);
                return items;
            }

            private void ClearNode(Node node)
            {
                node.ListNodes[_linkIndex] = null;
            }
        }

        public MultiIndexKeyValueStore()
        {
            _primaryIndex = new Dictionary<TKey, Node>();
        }

        public MultiIndexKeyValueStore(IEqualityComparer<TKey> comparer)
        {
            _primaryIndex = new Dictionary<TKey, Node>(comparer);
        }

        //
        // IKeyValueStore
        //
        public void Add(TKey key, TValue value)
        {
            // The node gets one slot for each non-unique index registered so far, which is all of
            // them, since no index can be added once items exist.
            var node = new Node(value, _numNonUniqueIndices);
            AddNode(key, node);
        }

        public void Clear()
        {
            // Clears each secondary index directly rather than removing nodes one at a time; the
            // Node objects are simply dropped.
            _primaryIndex.Clear();
            foreach (var index in _secondaryIndices.Values)
            {
                index.Clear();
            }
        }

        public bool Remove(TKey key)
        {
            return RemoveInternal(key) != null;
        }

        /// <summary>
        /// Unlike Set, a missing key throws instead of adding. The same Node is reused: its
        /// secondary entries are removed, then re-added under the new value's index keys.
        /// </summary>
        public void Update(TKey key, TValue value)
        {
            var node = RemoveInternal(key);
            if (node == null)
            {
                throw new InvalidOperationException("The key was not present");
            }

            node.Item = value;

            AddNode(key, node);
        }

        /// <summary>
        /// Acts as Add when the key is absent and as Update when it is present, reusing the
        /// existing Node in the second case.
        /// </summary>
        public void Set(TKey key, TValue value)
        {
            var node = RemoveInternal(key);
            if (node != null)
            {
                node.Item = value;
                AddNode(key, node);
            }
            else
            {
                Add(key, value);
            }
        }

        //
        // IReadOnlyKeyValueStore
        //
        public bool ContainsKey(TKey key)
        {
            return _primaryIndex.ContainsKey(key);
        }

        public TValue GetValue(TKey key)
        {
            return _primaryIndex[key].Item;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            Node node;
            if (_primaryIndex.TryGetValue(key, out node))
            {
                value = node.Item;
                return true;
            }
            else
            {
                value = default(TValue);
                return false;
            }
        }

        /// <summary>
        /// Lazily projects over the primary dictionary, so enumeration reflects later changes and
        /// throws if the store is modified during enumeration.
        /// </summary>
        public IEnumerable<TValue> Values => _primaryIndex.Values.Select(n => n.Item);

        public IEnumerable<TKey> Keys => _primaryIndex.Keys;

        //
        // IMultiIndexKeyValueProvider
        //
        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap)
            where TIndexType : IEquatable<TIndexType>
        {
            // Existing items would be missing from the new index, and their Nodes would lack a
            // ListNodes slot for a non-unique one.
            if (_primaryIndex.Count > 0)
            {
                throw new InvalidOperationException("Cannot add an index after items have been added");
            }

            if (_secondaryIndices.ContainsKey(name))
            {
                throw new InvalidOperationException(string.Format("Index '{0}' already exists", name));
            }

            _secondaryIndices[name] = new UniqueSecondaryIndex<TIndexType>(indexMap);
        }

        /// <summary>
        /// This overload drops the IEquatable constraint because equality comes from the supplied
        /// comparer; the checks are the same as above.
        /// </summary>
        public void AddUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap, IEqualityComparer<TIndexType> comparer)
        {
            if (_primaryIndex.Count > 0)
            {
                throw new InvalidOperationException("Cannot add an index after items have been added");
            }

            if (_secondaryIndices.ContainsKey(name))
            {
                throw new InvalidOperationException(string.Format("Index '{0}' already exists", name));
            }

            _secondaryIndices[name] = new UniqueSecondaryIndex<TIndexType>(indexMap, comparer);
        }

        /// <summary>
        /// The type argument must equal the index type given at registration, or GetUniqueIndex
        /// throws. A missing index value then throws KeyNotFoundException.
        /// </summary>
        public TValue GetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            return GetUniqueIndex<TIndexType>(name).Get(indexValue);
        }

        public bool TryGetByUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out TValue value)
        {
            return GetUniqueIndex<TIndexType>(name).TryGet(indexValue, out value);
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap)
            where TIndexType : IEquatable<TIndexType>
        {
            if (_primaryIndex.Count > 0)
            {
                throw new InvalidOperationException("Cannot add an index after items have been added");
            }

            if (_secondaryIndices.ContainsKey(name))
            {
                throw new InvalidOperationException(string.Format("Index '{0}' already exists", name));
            }

            // The current count becomes this index's ListNodes slot, and incrementing it
            // afterwards keeps every slot distinct.
            _secondaryIndices[name] = new NonUniqueSecondaryIndex<TIndexType>(indexMap, _numNonUniqueIndices);
            _numNonUniqueIndices++;
        }

        public void AddNonUniqueNamedIndex<TIndexType>(string name, Func<TValue, TIndexType> indexMap, IEqualityComparer<TIndexType> comparer)
        {
            if (_primaryIndex.Count > 0)
            {
                throw new InvalidOperationException("Cannot add an index after items have been added");
            }

            if (_secondaryIndices.ContainsKey(name))
            {
                throw new InvalidOperationException(string.Format("Index '{0}' already exists", name));
            }

            _secondaryIndices[name] = new NonUniqueSecondaryIndex<TIndexType>(indexMap, _numNonUniqueIndices, comparer);
            _numNonUniqueIndices++;
        }

        public List<TValue> GetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue)
        {
            return GetNonUniqueIndex<TIndexType>(name).Get(indexValue);
        }

        public bool TryGetByNonUniqueNamedIndex<TIndexType>(string name, TIndexType indexValue, out List<TValue> values)
        {
            return GetNonUniqueIndex<TIndexType>(name).TryGet(indexValue, out values);
        }

        /// <summary>
        /// Unlike the Get methods, this casts without a type check and reads the dictionary by
        /// indexer. A wrong type or unknown name therefore surfaces as InvalidCastException or
        /// KeyNotFoundException rather than InvalidOperationException.
        /// </summary>
        public bool ContainsNamedIndexKey<TIndexType>(string name, TIndexType key)
        {
            return ((ISecondaryIndex<TIndexType>)_secondaryIndices[name]).ContainsKey(key);
        }

        //
        // IEnumerable
        //
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return _primaryIndex.Select(kvp => new KeyValuePair<TKey, TValue>(kvp.Key, kvp.Value.Item)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _primaryIndex.Select(kvp => new KeyValuePair<TKey, TValue>(kvp.Key, kvp.Value.Item)).GetEnumerator();
        }

        //
        // Private
        //
        private void AddNode(TKey key, Node node)
        {
            // Runs before the try block, so a duplicate primary key throws with nothing to undo.
            _primaryIndex.Add(key, node);
            // Only the indexes listed here are unwound. For example, if indexes A, B and C are
            // visited in that order and B throws on a clashing unique key, only A has its entry
            // removed.
            var addedIndices = new List<ISecondaryIndex>();
            try
            {
                foreach (var index in _secondaryIndices.Values)
                {
                    index.Add(node);
                    addedIndices.Add(index);
                }
            }
            catch
            {
                // A unique index refused the value, so the node leaves the indexes it reached and
                // the primary index, and the store holds no trace of it.
                addedIndices.ForEach(index => index.Remove(node));
                _primaryIndex.Remove(key);
                throw;
            }
        }

        private Node RemoveInternal(TKey key)
        {
            Node node;
            if (_primaryIndex.TryGetValue(key, out node))
            {
                // Removes the node from the secondary indexes while node.Item still holds the
                // stored value, because unique indexes locate their entry by recomputing the key
                // from it.
                foreach (var index in _secondaryIndices.Values)
                {
                    index.Remove(node);
                }

                _primaryIndex.Remove(key);

                return node;
            }
            else
            {
                return null;
            }
        }

        private UniqueSecondaryIndex<TIndex> GetUniqueIndex<TIndex>(string name)
        {
            ISecondaryIndex index;
            if (!_secondaryIndices.TryGetValue(name, out index))
            {
                throw new InvalidOperationException(string.Format("Named index '{0}' not found", name));
            }

            // The exact generic type must match, so asking for a unique index with a different
            // TIndex fails here even if the name exists.
            if (!(index is UniqueSecondaryIndex<TIndex>))
            {
                throw new InvalidOperationException(string.Format("Index '{0}' is not a UniqueIndex or is not of type '{1}'", name, typeof(TIndex).Name));
            }

            return (UniqueSecondaryIndex<TIndex>)index;
        }

        private NonUniqueSecondaryIndex<TIndex> GetNonUniqueIndex<TIndex>(string name)
        {
            ISecondaryIndex index;
            if (!_secondaryIndices.TryGetValue(name, out index))
            {
                throw new InvalidOperationException(string.Format("Named index '{0}' not found", name));
            }

            if (!(index is NonUniqueSecondaryIndex<TIndex>))
            {
                throw new InvalidOperationException(string.Format("Index '{0}' is not a NonUniqueIndex or is not of type '{1}'", name, typeof(TIndex).Name));
            }

            return (NonUniqueSecondaryIndex<TIndex>)index;
        }
    }
}
