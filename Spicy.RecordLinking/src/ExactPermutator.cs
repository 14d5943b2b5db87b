/*
 * Returns the value's string form as its only permutation, at similarity 1.0.
 */
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    public class ExactPermutator : IPermutator
    {
        public PlainTextPermutation[] Permute(object val)
        {
            return new PlainTextPermutation[]{new PlainTextPermutation(val.ToString(), 1.0M)};
        }
    }
}
