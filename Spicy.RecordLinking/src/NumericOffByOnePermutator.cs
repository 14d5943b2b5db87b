/*
 * Generates keys with one digit raised or lowered by one, to catch mistyped numbers. Each digit
 * position yields two keys and other characters are left alone. So "12-3" gives 22-3, 02-3, 13-3,
 * 11-3, 12-4 and 12-2.
 */
using System;
using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// This permutate all the numeric components of a given string if they are +/- 1 off of the original string.
    /// Digits wrap around, so 9 and 0 are treated as neighbours.
    /// From this http://en.wikipedia.org/wiki/Off-by-one_error#Fencepost_error
    /// </summary>
    public class NumericOffByOnePermutator : IPermutator
    {
        public PlainTextPermutation[] Permute(object val)
        {
            if (val == null)
            {
                throw new ArgumentNullException("val");
            }

            string originalString = val.ToString();
            if (String.IsNullOrEmpty(originalString))
            {
                return new PlainTextPermutation[0];
            }

            List<PlainTextPermutation> permutations = new List<PlainTextPermutation>(2 * originalString.Length);
            // Scores fall for shorter inputs: 0.7 × (L − 1) / L gives 0.525 for four characters
            // and 0 for a single digit.
            decimal confidence = 0.7M * (originalString.Length - 1) / originalString.Length;
            char[] chars = originalString.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                int number;
                // Only characters that parse as an integer on their own are varied; letters,
                // spaces and punctuation are skipped.
                if (Int32.TryParse(new string(chars[i], 1), out number))
                {
                    char original = chars[i];
                    switch (number)
                    {
                        case 0:
                            chars[i] = '9';
                            permutations.Add(new PlainTextPermutation(new string(chars), confidence));
                            chars[i] = '1';
                            permutations.Add(new PlainTextPermutation(new string(chars), confidence));
                            break;
                        case 9:
                            chars[i] = '8';
                            permutations.Add(new PlainTextPermutation(new string(chars), confidence));
                            chars[i] = '0';
                            permutations.Add(new PlainTextPermutation(new string(chars), confidence));
                            break;
                        default:
                            // For 1 to 8 both neighbours are single digits, so the first character
                            // of the converted number is that digit.
                            chars[i] = Convert.ToString(number + 1)[0];
                            permutations.Add(new PlainTextPermutation(new string(chars), confidence));
                            chars[i] = Convert.ToString(number - 1)[0];
                            permutations.Add(new PlainTextPermutation(new string(chars), confidence));
                            break;
                    }
                    // Restoring the digit keeps each key exactly one change away from the input.
                    chars[i] = original;
                }
            }

            return permutations.ToArray();
        }
    }
}
