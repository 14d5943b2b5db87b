using System;
using System.Collections.Concurrent;

namespace Spicy
{
    /// <summary>
    /// Case-insensitive Levenshtein distance for strings no longer than the configured maximum.
    /// Work arrays are pooled in a concurrent queue, so each concurrent call takes its own array
    /// instead of allocating one every time.
    /// </summary>
    public class EditDistanceCalculator
    {
        public const int DefaultMaxLength = 30;

        private readonly ConcurrentQueue<int[,]> _distanceArrays;
        private readonly int _maxStringLength;

        /// <summary>
        /// Pooled arrays are (maxStringLength + 1) square, and any longer input is rejected with
        /// ArgumentException.
        /// </summary>
        public EditDistanceCalculator(int maxStringLength = DefaultMaxLength)
        {
            _maxStringLength = maxStringLength;
            _distanceArrays = new ConcurrentQueue<int[,]>();
        }

        public int GetEditDistance(string one, string two)
        {
            if (one.Length > _maxStringLength)
                throw new ArgumentException("string one is longer than expected");
            if (two.Length > _maxStringLength)
                throw new ArgumentException("string two is longer than expected");

            var distanceArray = GetDistanceArray();
            // Row 0 and column 0 come from GetDistanceArray, and every other cell read here is
            // written earlier in the same call, so values left by earlier calls never affect the
            // result.
            for (var i = 1; i <= one.Length; i++)
            {
                for (var j = 1; j <= two.Length; j++)
                {
                    // Example: "Post" against "pot" is 1, since P/p and O/o match ignoring case
                    // and S is one deletion.
                    var cost = (char.ToUpper(one[i - 1]) == char.ToUpper(two[j - 1])) ? 0 : 1;

                    int insert = distanceArray[i - 1, j] + 1;
                    int delete = distanceArray[i, j - 1] + 1;
                    int match = distanceArray[i - 1, j - 1] + cost;

                    distanceArray[i, j] = MinOfThree(insert,
                                                     delete,
                                                     match);
                }
            }

            // The bottom-right cell for these two lengths holds the distance between the whole
            // strings.
            var distance = distanceArray[one.Length, two.Length];
            SaveDistanceArray(distanceArray);
            return distance;
        }

        /// <summary>
        /// Same distance, but it can stop early once the result must exceed maxDistance; those
        /// early exits report maxDistance + 1, not the true distance.
        /// </summary>
        public int GetEditDistance(string one, string two, int maxDistance)
        {
            if (one.Length > _maxStringLength)
                throw new ArgumentException("string one is longer than expected");
            if (two.Length > _maxStringLength)
                throw new ArgumentException("string two is longer than expected");

            // If maxDistance is just one, we handle it separately.
            if (maxDistance == 1)
                return GetEditDistanceMaxOne(one, two);

            // if the difference in length is greater than maximum possible distance, we know the
            //  result will be more than the max allowed, so exit now
            int lengthDifference = Math.Abs(one.Length - two.Length);
            // Example: "abc" against "abcdef" with maxDistance 2 has length difference 3, so it
            // returns 3 without touching an array.
            if (lengthDifference > maxDistance)
                return maxDistance + 1;

            // Create the distance array.
            //  Note that we won't use the whole array if maximum distance is less than string lengths, but it shouldn't hurt anything to leave the full array.
            var distanceArray = GetDistanceArray();

            // Determine band width
            //  Limit calculates to those cells where the sum of the distances between the combination of characters is <= the maximum distance
            //  we limit the calcs by the band width, which is the number of cells on either side of the diagonal that is within the max distance.
            // if length difference is 0, bandSideWidth = maxDistance / 2; if length difference is maxDistance, bandSideWidth = 0

            int bandSideWidth = (maxDistance - lengthDifference) / 2;  // diff btw maxDistance and the length difference serves as a buffer for the max difference between pairs of characters, and this buffer is split equally on each side of the diagonal.
            // Example: maxDistance 4 with lengths 5 and 7 gives lengthDifference 2, bandSideWidth
            // (4 - 2) / 2 = 1 and bandTotalWidth 3, so row i covers columns i - 1 to i + 3.
            int bandTotalWidth = bandSideWidth + lengthDifference;

            // figure out which string is longest
            var longStr = one.Length >= two.Length ? one : two;
            var shortStr = one.Length >= two.Length ? two : one;
            var previousRowEndCol = longStr.Length;

            // Here the array is indexed [long, short], transposed from the full method; both
            // lengths are at most the maximum, so either way fits.
            for (var i = 1; i <= shortStr.Length; i++)
            {
                var minimumColumnDistance = maxDistance + 1; // initialize minimum column distance

                var startCol = Math.Max(1, i - bandSideWidth);
                var endCol = Math.Min(longStr.Length, i + bandTotalWidth);

                // loop through the band, making calculations on cells

                for (var j = startCol; j <= endCol; j++)
                {
                    var cost = (char.ToUpper(longStr[j - 1]) == char.ToUpper(shortStr[i - 1])) ? 0 : 1;

                    // get the value of the cell to the left as set before,
                    //  but if we're at the beginning of the band (left), that cell lies outside the band, so use the max distance + 1
                    var insert = (j > startCol ? distanceArray[j - 1, i] : maxDistance) + 1;

                    // get the value of the cell above as set before,
                    //  but if we're past the end of the previous band, that cell lies outside the band, so use the max distance + 1
                    var delete = (j > previousRowEndCol ? maxDistance : distanceArray[j, i - 1]) + 1;
                    var match = distanceArray[j - 1, i - 1] + cost;

                    // Set the array cell as the minimum of the 3; this will record the distance to this point
                    distanceArray[j, i] = MinOfThree(insert, delete, match);

                    minimumColumnDistance = Math.Min(minimumColumnDistance, distanceArray[j, i]);
                }

                // if the minimum of a column is already greater than the maximum distance, then we know the final distance will be greater than the max, so return max + 1
                if (minimumColumnDistance > maxDistance)
                {
                    // The array goes back to the pool on this early exit too, so the pool does not
                    // lose it.
                    SaveDistanceArray(distanceArray);
                    return maxDistance + 1;
                }

                // Remembers how far this row reached, so the next row treats cells beyond it as
                // outside the band.
                previousRowEndCol = endCol;
            }

            // Once we get here, we finally get the distance from the value set in the last cell and return that
            var distance = distanceArray[longStr.Length, shortStr.Length];
            SaveDistanceArray(distanceArray);
            return distance;
        }

        /// <summary>
        /// Single pass that tells distance 0, 1 or more, with anything above 1 reported as 2 and no
        /// array used. Example: "cat" against "cart" skips one character of the longer string and
        /// returns 1.
        /// </summary>
        private int GetEditDistanceMaxOne(string one, string two)
        {
            var longStr = (one.Length >= two.Length) ? one : two;
            var shortStr = (one.Length >= two.Length) ? two : one;

            if (longStr.Length - shortStr.Length > 1)
            {
                return 2;
            }

            int i = 0, j = 0;
            bool firstUnmatch = false;
            while (i < shortStr.Length)
            {
                if (char.ToUpper(shortStr[i]) == char.ToUpper(longStr[j]))
                {
                    i++;
                }
                else
                {
                    if (firstUnmatch)
                    {
                        return 2;
                    }

                    firstUnmatch = true;
                    // With equal lengths a mismatch is a substitution and both positions advance;
                    // otherwise it is an insertion in the longer string and only j advances.
                    if (shortStr.Length == longStr.Length)
                    {
                        i++;
                    }
                }

                j++;
            }

            // Covers one extra trailing character with no mismatch, e.g. "cat" against "cats" is
            // 1; two empty strings give 0.
            if (firstUnmatch || shortStr.Length < longStr.Length)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Pooled arrays keep their 0..max border row and column, so only newly allocated arrays
        /// need that setup.
        /// </summary>
        private int[,] GetDistanceArray()
        {
            int[,] distanceArray;
            if (!_distanceArrays.TryDequeue(out distanceArray))
            {
                distanceArray = new int[_maxStringLength + 1, _maxStringLength + 1]; // extra row and column at 0 is for when the colum/row lies on the other side of beginning of the string

                // initialize the cells where the columns or rows align with the 0 index of the string
                //   such that the distance is the position difference (i.e. string POST and POT are distance 1 since columns (or rows) 0,0 align)
                for (var i = 0; i <= _maxStringLength; i++)
                    distanceArray[i, 0] = i;

                for (var j = 0; j <= _maxStringLength; j++)
                    distanceArray[0, j] = j;
            }

            return distanceArray;
        }

        private void SaveDistanceArray(int[,] distanceArray)
        {
            // Due to pruning, we should never need to clear the distanceArray.
            _distanceArrays.Enqueue(distanceArray);
        }

        private static int MinOfThree(int a, int b, int c)
        {
            return Math.Min(Math.Min(a, b), c);
        }
    }
}
