/*
 * Generates the original text at 1.0 plus one key per adjacent character swap, to match two
 * letters typed in reverse order. Texts under three characters yield nothing, not even the
 * original.
 */
using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{

    public class TranspositionPermutator : IPermutator
    {
        public PlainTextPermutation[] Permute(object val)
        {
            string text = val.ToString();
            if (text.Length < 3)
            {
                return new PlainTextPermutation[0];
            }

            List<PlainTextPermutation> permutations = new List<PlainTextPermutation>();
            permutations.Add(new PlainTextPermutation(text, 1.0M));
            
            // swap each pair of neighbouring characters
            decimal similarity = (text.Length - 2.0M) / text.Length;

            // Each swap scores (L − 2) / L, so "abcd" gives bacd, acbd and abdc at 0.5. Equal
            // neighbours yield a copy of the original.
            for (int i = 0; i < text.Length - 1; i++)
            {
                permutations.Add(new PlainTextPermutation(Transpose(text, i, i + 1), similarity));
            }

            return permutations.ToArray();
        }

        private string Transpose(string text, int index1, int index2)
        {
            char[] chars = text.ToCharArray();
            char original1 = chars[index1];
            chars[index1] = chars[index2];
            chars[index2] = original1;
            return new string(chars);
        }
    }
}
