using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.EnumerableExtensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Wraps one item in a sequence of one.
        /// </summary>
        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            yield return item;
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// True when every item is in other, compared with comparer; an empty sequence is a subset.
        /// </summary>
        public static bool IsSubsetOf<T>(this IEnumerable<T> items, IEnumerable<T> other, IEqualityComparer<T> comparer)
        {
            var otherSet = new HashSet<T>(other, comparer);
            return items.All(otherSet.Contains);
        }
    }
}
