namespace Spicy.RecordLinking
{
    /// <summary>
    /// Defines the contract of a ILinkingStrategy
    /// </summary>
    public interface ILinkingStrategy
    {
        /// <summary>
        /// Retrieve the lookup result
        /// </summary>
        LinkingResult GetResult(RecordPairSimilarity recordPairSimilarity);

    }
}
