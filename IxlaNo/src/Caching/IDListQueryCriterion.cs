using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using IxlaNo.Data;
using IxlaNo.EnumerableExtensions;

namespace IxlaNo.Caching
{
    /// <summary>
    /// Similar to the EqualityQueryCriterion class, but designed for lookups by ID only and can support a request for many IDs.
    /// </summary>
    /// <typeparam name="TConcept">The type of each element in the sequence.</typeparam>
    /// <typeparam name="TKey">The key type used to lookup entries in the cache.</typeparam>
    public class IDListQueryCriterion<TConcept, TKey> : IKeyQueryCriterion<TConcept, TKey>
        where TConcept : IKeyedConcept<TKey>
        where TKey : struct
    {
        private HashSet<TKey> _ids = new HashSet<TKey>();

        /// <summary>
        /// Initialize a new instance of an IDListQueryCriterion with a sequence of IDs that serve as an "in IDs" search
        /// filter.
        /// </summary>
        /// <param name="ids">The IDs.</param>
        public IDListQueryCriterion(IEnumerable<TKey> ids)
        {
            // Duplicate IDs in the input collapse to one entry. A null sequence is passed straight
            // to AddRange.
            _ids.AddRange(ids);
        }

        /// <summary>
        /// Returns a list of values that represent the IDs of the search.
        /// </summary>
        /// <returns>The list of values that represent the IDs of the search.</returns>
        public IEnumerable<object> GetKeys()
        {
            // Each key is boxed to object to fit the untyped key contract.
            return _ids.Select(id => (object)id);
        }

        /// <summary>
        /// Builds out an Include expression that only focuses on the main criterion knowledge.
        /// </summary>
        /// <param name="builder">The builder.</param>
        public void IncludeCriterionProperty(PartialLoadingDirectiveBuilder<TConcept> builder)
        {
            var t = Expression.Parameter(typeof(TConcept), "t");

            // The lambda is typed TKey? to match the nullable ID that SatisfiesCriterion unwraps.
            // It converts to IKeyedConcept<TKey> first so the property getter resolves on the
            // interface whatever TConcept is.
            builder.Include(Expression.Lambda<Func<TConcept, TKey?>>(
                Expression.Property(Expression.Convert(t, typeof(IKeyedConcept<TKey>)),
                    typeof(IKeyedConcept<TKey>).GetMethod("get_ID")), t));
        }

        /// <summary>
        /// Determines whether an entity exists that satisfies the supplied key used to find the value.
        /// </summary>
        /// <param name="concept">The concept.</param>
        /// <returns></returns>
        public bool SatisfiesCriterion(TConcept concept)
        {
            // Reading ID.Value throws InvalidOperationException when the concept has no ID, so
            // concepts passed here must already carry one.
            return _ids.Contains(concept.ID.Value);
        }

        /// <summary>
        /// Gets a value that indicates whether or pipeline can take advantage of an ID based lookup in the index as
        /// an efficient to locate entries to load into the cache.
        /// </summary>
        /// <returns><c>true</c> if pipeline can use index lookup; otherwise, <c>false</c>.</returns>
        public bool CanUseIndexLookup()
        {
            return true;
        }

        /// <summary>
        /// Returns the function used that can utilize an index lookup to find items in the cache.
        /// </summary>
        /// <returns></returns>
        public Func<IMultiIndexKeyValueStore<TKey, TConcept>, IEnumerable<TConcept>> GetIndexLookup()
        {
            return IndexLookup;
        }

        /// <summary>
        /// Returns a sequence of query criteria that is able to be hashed as distinct criteria and compared to each 
        /// other.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IKeyQueryCriterion<TConcept, TKey>> GetGranularCriteria()
        {
            // Each granular criterion holds exactly one ID. It hashes and compares equal to any
            // other single-ID criterion for the same key, so repeated IDs across requests can be
            // matched.
            return _ids.Select(id => new IDListQueryCriterion<TConcept, TKey>(id.ToEnumerable()));
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            int hashCode = 0;
            
            // Yes, this is XOR; this way different orders of IDs still create identical hash values.
            foreach (var id in _ids)
            {
                // XOR is order-independent, but two equal IDs would cancel out. The HashSet never
                // holds duplicates, so that cannot happen here. An empty set hashes to zero.
                hashCode = hashCode ^ id.GetHashCode();
            }

            return hashCode;
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as IQueryCriterion<TConcept, TKey>);
        }

        /// <summary>
        /// Determines whether the specified key is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="IQueryCriterion<TConcept, TKey>" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="IQueryCriterion<TConcept, TKey>" /> is equal to this instance; otherwise,
        /// <c>false</c>.
        /// </returns>
        public bool Equals(IQueryCriterion<TConcept, TKey> other)
        {
            if (other == null)
            {
                return false;
            }

            // Only another ID-list criterion can be equal; other criterion types are unequal even
            // when they select the same records.
            if (!(other is IDListQueryCriterion<TConcept, TKey>))
            {
                return false;
            }

            var otherIDListQuery = (IDListQueryCriterion<TConcept, TKey>)other;
            // SetEquals ignores order and duplicates, so {1,2} equals {2,1,1}; this matches the
            // order-independent XOR hash, keeping the Equals/GetHashCode contract.
            return _ids.SetEquals(otherIDListQuery._ids);            
        }
        
        /// <summary>
        /// This is an iterator, so the lookup runs only when the caller enumerates the result, and
        /// it runs again on each enumeration.
        /// </summary>
        private IEnumerable<TConcept> IndexLookup(IMultiIndexKeyValueStore<TKey, TConcept> cache)
        {
            foreach (var id in _ids)
            {
                TConcept concept;
                // IDs missing from the cache are skipped, so the result may hold fewer items than
                // the set, and none when the set is empty.
                if (cache.TryGetValue(id, out concept))
                {
                    yield return concept;
                }
            }
        }
    }
}
