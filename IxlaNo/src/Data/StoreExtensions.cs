/*
 * Offers shorthand Query overloads on IStore that supply a default partial loading directive. Each
 * overload creates a new PartialLoadingDirectiveBuilder for the concept type and passes its
 * directive unchanged. The filters go to the store's own Query, and paged calls also pass the
 * sorting directive, offset and limit.
 */
using System.Collections.Generic;

namespace IxlaNo.Data
{
    public static class StoreExtensions
    {
        public static List<TConcept> Query<TConcept, TKey>(
            this IStore<TConcept, TKey> store,
            IEnumerable<IQueryFilter> filters)
            where TConcept : IKeyedConcept<TKey>
            where TKey : struct, System.IEquatable<TKey>
        {
            var partialLoadingDirectiveBuilder = new PartialLoadingDirectiveBuilder<TConcept>();
            return store.Query(filters, partialLoadingDirectiveBuilder.GetDirective());
        }

        /// <summary>
        /// Calling with no filters passes an empty array, not null.
        /// </summary>
        public static List<TConcept> Query<TConcept, TKey>(
            this IStore<TConcept, TKey> store,
            params IQueryFilter[] filters)
            where TConcept : IKeyedConcept<TKey>
            where TKey : struct, System.IEquatable<TKey>
        {
            var partialLoadingDirectiveBuilder = new PartialLoadingDirectiveBuilder<TConcept>();
            return store.Query(filters, partialLoadingDirectiveBuilder.GetDirective());
        }

        /// <summary>
        /// Offset defaults to 0 and limit to 10, and both are passed through as given.
        /// </summary>
        public static PagedResult<TConcept> Query<TConcept, TKey>(
            this IStore<TConcept, TKey> store,
            IEnumerable<IQueryFilter> filters,
            SortingDirective<TConcept> sortingDirective,
            int offset = 0,
            int limit = 10)
            where TConcept : IKeyedConcept<TKey>
            where TKey : struct, System.IEquatable<TKey>
        {
            var partialLoadingDirectiveBuilder = new PartialLoadingDirectiveBuilder<TConcept>();
            return store.Query(filters, partialLoadingDirectiveBuilder.GetDirective(), sortingDirective, offset, limit);
        }

        /// <summary>
        /// The single filter is wrapped in a one-element array, so a null filter becomes an array
        /// holding null rather than an empty array.
        /// </summary>
        public static PagedResult<TConcept> Query<TConcept, TKey>(
            this IStore<TConcept, TKey> store,
            IQueryFilter filter,
            SortingDirective<TConcept> sortingDirective,
            int offset = 0,
            int limit = 10)
            where TConcept : IKeyedConcept<TKey>
            where TKey : struct, System.IEquatable<TKey>
        {
            var partialLoadingDirectiveBuilder = new PartialLoadingDirectiveBuilder<TConcept>();
            return store.Query(
                new[] {filter},
                partialLoadingDirectiveBuilder.GetDirective(),
                sortingDirective,
                offset,
                limit);
        }
    }
}
