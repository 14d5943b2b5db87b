using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// A permutator that is a composite of many permutators; when Permute is called, all the permutations for all permutators are returned.
    /// </summary>
    public class CompositePermutator : IPermutator
    {
        /// <summary>
        /// Permutators run in the order they were added, and their results are concatenated without
        /// removing duplicates.
        /// </summary>
        private List<IPermutator> _permutatorList = new List<IPermutator>();

        /// <summary>
        /// Permutes the value, and returns an array of trigrams (other characters in the string) as strings.
        /// </summary>
        /// <param name="val">The value to permute, which should implement <see cref="IEnumerable&lt;Char&gt;"/>.</param>
        /// <returns>An array of 'trigrams' (the other characters in the string) as strings.</returns>
        public PlainTextPermutation[] Permute(object val)
        {
            // With no permutators added this returns an empty array, and val is not checked here,
            // so any null handling comes from the child permutators.
            var allPermutations = new List<PlainTextPermutation>();

            foreach (var permutator in _permutatorList)
            {
                // An exception from one child permutator stops the whole call, and no partial
                // results are returned.
                allPermutations.AddRange(permutator.Permute(val));
            }

            return allPermutations.ToArray();
        }

        /// <summary>
        /// Adds the specified <see cref="IPermutator"/> to the composite list.
        /// </summary>
        /// <param name="permutator">The <see cref="IPermutator"/> to add to the composite list.</param>
        public void AddPermutator(IPermutator permutator)
        {
            _permutatorList.Add(permutator);
        }
    }
}
