/*
 * Wraps TranspositionPermutator for numeric fields, scaling each swapped variant by 0.8 while the
 * unchanged original keeps 1.0. A four-digit value's swaps fall from 0.5 to 0.4.
 */
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    public class NumericTranspositionPermutator : IPermutator
    {
        public NumericTranspositionPermutator()
        {
            _permutator = new TranspositionPermutator();
        }
        public PlainTextPermutation[] Permute(object val)
        {
            var resultSet = _permutator.Permute(val);

            foreach(var p in resultSet)
            {
                if(p.Similarity != 1.0M)
                {
                    p.Similarity *= 0.8M;
                }
            }

            return resultSet;
        }

        private TranspositionPermutator _permutator;
    }
}
