using System;
using System.Collections.Generic;

namespace IxlaNo.Data
{
    /// <summary>
    /// Provides basic persistence and query services.
    /// </summary>
    public interface IStore<TConcept, TKey>
        where TConcept : IKeyedConcept<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Gets a single item based on a key.
        /// </summary>
        TConcept Get(TKey key);

        /// <summary>
        /// Gets multiple items based on a collection of keys.
        /// </summary>
        List<TConcept> Get(IEnumerable<TKey> keys);

        /// <summary>
        /// Persists item with a stable key. The values of objects passed to Persist are used
        /// to update an internal copy of the instance (the instance is not modified). The integrity
        /// of the internal copy must be maintained completely when new item properties are not
        /// loaded (natural keys should be maintained; or keys as specified by IProducingNaturalKeyedStore).
        /// </summary>
        MutationResult<TKey> Persist(TConcept t);

        /// <summary>
        /// Persists a collection of items. The return value's items is in the same order
        /// as the input value.
        /// </summary>
        List<MutationResult<TKey>> Persist(IEnumerable<TConcept> ts);

        /// <summary>
        /// Deletes an item from the database. It is required that the database be fully consistent after this operation.
        /// Because no references to the item exist after this operation, it is guaranteed that no strong references to the
        /// deleted item exist elsewhere in the database. Deletes are not made permissions or evaluated, so the application should
        /// check before calling any delete operation if it is supposed to be able to delete the value. It is okay to 
        /// request that a key be removed that does not exist.
        /// </summary>
        MutationResult<TKey> Delete(TKey key);

        /// <summary>
        /// Deletes a collection of items from the database. It is required that the database be fully consistent after this operation.
        /// This call should be done in one transaction. Deletes are not made permissions or evaluated, so the application should
        /// check before calling any delete operation if it is supposed to be able to delete the value. It is okay to 
        /// request that a key be removed that does not exist.
        /// </summary>
        List<MutationResult<TKey>> Delete(IEnumerable<TKey> keys);

        /// <summary>
        /// Queries the store with a collection of QueryFilters and a loadingDirective to specify what
        /// data should be loaded. Query filters are cumulative and can share a column name on objects.
        /// 
        /// This method returns all items that match.
        /// </summary>
        List<TConcept> Query(IEnumerable<IQueryFilter> filters, PartialLoadingDirective<TConcept> loadingDirective);

        /// <summary>
        /// Unlike the unpaged overload, this takes a sorting directive, because offset and limit
        /// only cut consistent pages from a fixed order. If the order changes between calls, items
        /// can repeat or be skipped across pages. Keys are structs, so they are never null.
        /// </summary>
        PagedResult<TConcept> Query(IEnumerable<IQueryFilter> filters, PartialLoadingDirective<TConcept> loadingDirective,
            SortingDirective<TConcept> sortingDirective, int offset, int limit);
    }
}
