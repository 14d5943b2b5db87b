using System;

namespace IxlaNo.Data
{
    /// <summary>
    /// Compares a TFirst against a TSecond, so two differently typed sequences can be ordered
    /// against each other. Each side keeps its own builder.
    /// </summary>
    public interface IMergedSort<TFirst, TSecond>
    {
        /// <summary>
        /// Returns a comparison function based on the directive builders. The directive builders might not cover all relevant
        /// columns and properties. The final direcitve will always include sorting based on the order that records were
        /// loaded. 
        /// 
        /// The order of comparison among two records is first determined by 
        /// the explicit SortingDirective ordering and then by the natural orderdering of the backing store.
        /// </summary>
        Func<TFirst, TSecond, int> CreateCompare(
            SortingDirectiveBuilder<TFirst> firstSortingDirectiveBuilder,
            SortingDirectiveBuilder<TSecond> secondSortingDirectiveBuilder);
    }
}
