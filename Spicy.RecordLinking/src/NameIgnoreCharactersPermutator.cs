using System;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// A permutator that is an implementation of <see cref="IPermutator"/> that returns N permutations for each set of
    /// names with N characters, with each permutation containing one of the characters in each position replaced with an asterisk ('*').
    /// </summary>
    public class NameIgnoreCharactersPermutator : IPermutator
    {
        /// <summary>
        /// Instance of the IgnoreCharactersPermutator.
        /// </summary>
        private IgnoreCharactersPermutator _permutator = new IgnoreCharactersPermutator();

        /// <summary>
        /// Permutes the names, and discards all permutations of names that are shorter than 3 characters or are longer than 10 characters.
        /// </summary>
        /// <param name="val">Name that should be permuted.</param>
        /// <returns>An array of permutations.</returns>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="val"/> is null.</exception>
        public PlainTextPermutation[] Permute(object val)
        {
            if (val == null)
            {
                throw new ArgumentNullException("val");
            }

            // remove any spaces.
            var valString = val.ToString();
            // Only spaces are stripped, so a hyphen or apostrophe in a name still counts toward
            // the length limit and is masked like any letter.
            valString = valString.Replace(" ", "");

            // Compound names should have a limited number of combinations, and most first names shorter than 3 characters are pretty common.
            if (valString.Length > 10 || valString.Length < 3)
            {
                return new PlainTextPermutation[] { };
            }

            // Each name of length 3 to 10 yields 3 to 10 masked variants, one per position.
            return _permutator.Permute(valString);
        }
    }
}
