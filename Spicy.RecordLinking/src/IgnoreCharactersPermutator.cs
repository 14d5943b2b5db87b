using System;
using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// A permutator that is an implementation of <see cref="IPermutator"/> that returns N permutations for each set of
    /// characters with N characters, with each permutation containing one of the characters in each position replaced with an asterisk ('*').
    /// </summary>
    public class IgnoreCharactersPermutator : IPermutator
    {
        /// <summary>
        /// The character that should be used to hide characters.
        /// </summary>
        private const char _ignoreChar = '*';

        /// <summary>
        /// Permutes the value, and returns an array of strings, each with one character replaced with an asterisk ('*').
        /// </summary>
        /// <param name="val">The value to permute, which should implement <see cref="IEnumerable&lt;Char&gt;"/>.</param>
        /// <returns>An array of 'trigrams' (the other characters in the string) as strings.</returns>
        public PlainTextPermutation[] Permute(object val)
        {
            if (val == null)
            {
                throw new ArgumentNullException("val");
            }

            var valueString = val.ToString();
            // An empty string gives no variants, but null throws above.
            if (string.IsNullOrEmpty(valueString))
            {
                return new PlainTextPermutation[] { };
            }

            var count = valueString.Length;
            var permutations = new List<PlainTextPermutation>();
            for (var i = 0; i < count; ++i)
            {
                // A fresh copy is taken each pass so only one character is masked in each variant.
                var maskedChars = valueString.ToCharArray();
                maskedChars[i] = _ignoreChar;
                // The weight is 1 - 1/length, so longer values score closer to 1: length 4 gives
                // 0.75 and length 10 gives 0.9.
                permutations.Add(new PlainTextPermutation(new string(maskedChars), 1 - 1 / (decimal) count));
            }

            return permutations.ToArray();
        }
    }
}
