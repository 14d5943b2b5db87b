/*
 * Reuses IgnoreCharactersPermutator for numeric fields and scales every result below full
 * similarity by 0.85. For example, 0.9 becomes 0.765, while 1.0 results stay exact.
 */
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    public class NumericIgnoreCharactersPermutator : IPermutator
    {
        private IgnoreCharactersPermutator _permutator = new IgnoreCharactersPermutator();

        public PlainTextPermutation[] Permute(object val)
        {
            var resultSet = _permutator.Permute(val);

            foreach (var p in resultSet)
            {
                if (p.Similarity != 1.0M)
                {
                    p.Similarity *= 0.85M;
                }
            }

            return resultSet;
        }
    }
}
