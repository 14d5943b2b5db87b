namespace Spicy.RecordLinking
{
    /// <summary>
    /// The contract for phonetic encoding implementations
    /// </summary>
    public interface IPhoneticEncoding
    {
        /// <summary>
        /// Returns the phonetic code for the input string.
        /// </summary>
        string Encode(string input);
    }
}
