using System;
using System.Collections.Generic;

namespace IxlaNo.Data
{
    /// <summary>
    /// Provides methods to fetch objects based on natural keys in
    /// addition to all of the methods of IStore.
    /// </summary>
    public interface INaturalKeyedStore<TConcept, TKey, TNaturalKey> : IStore<TConcept, TKey>
        where TConcept : IKeyedConcept<TKey>, INaturalKeyedConcept<TNaturalKey>
        where TKey : struct, IEquatable<TKey>
        where TNaturalKey : IEquatable<TNaturalKey>
    {
        /// <summary>
        /// Gets a single item based on the natural key. This method should
        /// prefer a query over cache lookups because the cache might not be
        /// fully initialized (especially in low-memory implementations).
        /// </summary>
        TConcept Get(TNaturalKey key);

        /// <summary>
        /// Gets multiple items using a collection of natural keys. This method should
        /// prefer a query over cache lookups because the cache might not be
        /// fully initialized (especially in low-memory implementations).
        /// </summary>
        List<TConcept> Get(IEnumerable<TNaturalKey> keys);
    }
}
