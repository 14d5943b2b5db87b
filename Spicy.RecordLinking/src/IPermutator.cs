using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// The contract for a permutator
    /// </summary>
    public interface IPermutator
    {
        /// <summary>
        /// Returns the plain-text permutations derived from a value.
        /// </summary>
        PlainTextPermutation[] Permute(object val);
    }
}
