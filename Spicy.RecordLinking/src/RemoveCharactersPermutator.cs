/*
 * Generates one key per character with that character deleted, to match a dropped letter. Inputs
 * under four characters give none.
 */
using System;
using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{

    public class RemoveCharactersPermutator : IPermutator
    {
        public PlainTextPermutation[] Permute(object val)
        {
            if (val == null)
            {
                throw new ArgumentNullException("val");
            }

            string originalString = val.ToString();
            if (String.IsNullOrEmpty(originalString) || originalString.Length < 4)
            {
                return new PlainTextPermutation[0];
            }

            int originalLength = originalString.Length;
            List<PlainTextPermutation> permutations = new List<PlainTextPermutation>();

            // The score is 0.9 × (1 − 1/L), so "smith" gives 0.72 for each of its five keys.
            // Repeated neighbours such as the n's in "anna" produce duplicate keys, and all are
            // kept.
            decimal confidence = 0.9M * (1 - 1M / originalLength);

            for (int i = 0; i < originalLength; i++)
            {
                var reducedString = originalString.Remove(i, 1);
                permutations.Add(new PlainTextPermutation(reducedString, confidence));
            }

            return permutations.ToArray();
        }
    }
}
