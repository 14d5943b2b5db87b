using System;
using System.Collections.Generic;

namespace IxlaNo.Data
{
    /// <summary>
    /// Provides methods to produce new items based on natural keys in
    /// addition to all of the other methods available in INaturalKeyedStore.
    /// </summary>
    public interface IProducingNaturalKeyedStore<TConcept, TKey, TNaturalKey> 
        : INaturalKeyedStore<TConcept, TKey, TNaturalKey>, IStore<TConcept, TKey>
        where TConcept : IKeyedConcept<TKey>, INaturalKeyedConcept<TNaturalKey>
        where TKey : struct, IEquatable<TKey>
        where TNaturalKey : IEquatable<TNaturalKey>
    {
        /// <summary>
        /// Gets or creates a copy of 'item'.
        /// </summary>
        ProduceResult<TConcept, TKey> Produce(TConcept item);

        /// <summary>
        /// Gets or creates copies of multiple items. Items are produced in
        /// the order passed. The sequence of the return value is identical to
        /// the sequence of items in the passed collection.
        /// </summary>
        List<ProduceResult<TConcept, TKey>> Produce(ICollection<TConcept> items);
    }
}
