using System.Collections.Generic;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Picks combinations from N choices; assumes that no duplicates exist in the original collection. The combinations return indices into the zero-index collection.
    /// </summary>
    public class CombinationsPicker
    {
        private readonly int _n;
        private readonly int _r;

        /// <summary>
        /// Construct a new CombinationsPicker that chooses R indices from an N length array.
        /// </summary>
        /// <param name="n">number of items in original collection.</param>
        /// <param name="r">number of items to pick for each combination.</param>
        public CombinationsPicker(int n, int r)
        {
            // Neither value is checked; r of zero or below yields one empty combination, and r
            // above n yields one combination with out-of-range indices before Next returns false.
            this._n = n;
            this._r = r;
        }

        /// <summary>
        /// Picks index combinations for items in an array of length N.
        /// </summary>
        public IEnumerable<IEnumerable<int>> Pick()
        {
            // The same array is yielded every time and changed in place, so a caller that keeps a
            // combination must copy it before moving to the next one.
            var indices = new int[this._r];

            // pick first set
            for (var i = 0; i < this._r; ++i)
            {
                // The first combination is stored in descending order, for example r = 3 gives {2,
                // 1, 0}; position 0 always holds the largest index.
                indices[i] = this._r - i - 1;
            }

            yield return indices;

            while (this.Next(indices))
            {
                yield return indices;
            }
        }

        /// <summary>
        /// Calculates the number of combinations.
        /// </summary>
        /// <param name="n">number of choices picked from.</param>
        /// <param name="r">number of choices made during each combination.</param>
        /// <returns>the number of combinations.</returns>
        /// <seealso href="http://docs.oracle.com/cd/E17952_01/refman-5.5-en/cookbook-table-creation.html#cookbook-combinations"/>
        public static int CountCombinations(int n, int r)
        {
            // Out-of-range r returns zero combinations instead of throwing.
            if (r < 0 || r > n)
            {
                return 0;
            }

            // C(n, r) equals C(n, n - r), so the smaller r is used to run fewer loop steps.
            if (2 * r > n)
            {
                r = n - r;
            }

            var result = 1;
            if (r == 0)
            {
                return result;
            }

            for (var i = 0; i <= r - 1; ++i)
            {
                // The product is multiplied before it is divided, so every division is exact: n =
                // 5, r = 2 gives 5/1 = 5, then 5*4/2 = 10. Large n can overflow int.
                result = result * (n - i) / (i + 1);
            }

            return result;
        }

        private bool Next(int[] indices)
        {
            // Position 0 is advanced first, like the lowest digit of a counter, and lower
            // positions are reset after a higher one moves up.
            for (var i = 0; i < this._r; ++i)
            {
                if (indices[i] < this._n - i - 1)
                { // first position can go up to _n - 0 - 1, second position goes up to _n - 1 - 1 == _n - 2 .. don't go past start of next sequential position
                    ++indices[i];
                    for (var j = i - 1; j >= 0; --j)
                    {
                        indices[j] = indices[j + 1] + 1; // reset following positions based on this rollover
                    }
                    return true; // good shift
                }
            }
            return false; // none shifted .. finished
        }
    }
}
