/*
 * Builds comparison delegates between a TFirst and a TSecond so that items from two differently
 * typed sources can be ordered in one sequence. Each sort produces its own comparer, and the
 * comparers are chained so that a later sort only decides pairs that every earlier sort left tied.
 */
using System;
using System.Collections.Generic;

namespace IxlaNo.Data
{
    public static class MergedSortHelper
    {
        /// <summary>
        /// Any direction other than Ascending flips the sign, so a base result of -1 becomes 1.
        /// </summary>
        public static Func<TFirst, TSecond, int> ApplyDirection<TFirst, TSecond>(
            Func<TFirst, TSecond, int> baseCompare, OrderByType direction)
        {
            if (direction == OrderByType.Ascending)
            {
                return baseCompare;
            }
            return (x, y) => -baseCompare(x, y);
        }


        /// <summary>
        /// Returns null when sorts is empty. For sorts on A and then on B, a pair that is equal on
        /// A is ordered by B.
        /// </summary>
        public static Func<TFirst, TSecond, int> CreateCompare<TFirst, TSecond>(IEnumerable<IMergedSort<TFirst, TSecond>> sorts, SortingDirectiveBuilder<TFirst> firstSortingDirectiveBuilder, SortingDirectiveBuilder<TSecond> secondSortingDirectiveBuilder)
        {
            Func<TFirst, TSecond, int> result = null;
            foreach (var sort in sorts)
            {
                var thisCompare = sort.CreateCompare(firstSortingDirectiveBuilder, secondSortingDirectiveBuilder);
                if (result == null)
                {
                    result = thisCompare;
                }
                else
                {
                    result = CombineComparers(result, thisCompare);
                }
                
            }
            return result;
        }

        private static Func<TFirst, TSecond,int> CombineComparers<TFirst, TSecond>(Func<TFirst, TSecond, int> previous, Func<TFirst, TSecond, int> current)
        {
            return (x, y) =>
            {
                var previousResult = previous(x, y);
                if (previousResult != 0) return previousResult;
                return current(x, y);
            };
        }

        
    }


}
