namespace Spicy.RecordLinking
{
    /// <summary>
    /// Interface to score the similarity of two record pairs
    /// </summary> 
    public interface ILinkScorer
    {
        /// <summary>
        /// Determines the similarity of the two records
        /// </summary>
        /// <param name="rps">The record pair similarity</param>
        /// <returns>The score.</returns> 
        decimal GetScore(RecordPairSimilarity rps);
    }
}
