namespace IxlaNo.Encryption
{
    public interface IHash
    {
        /// <summary>
        /// Gets a hash of 'message'. A salt might be added if requiresEncryption is true.
        /// </summary>
        byte[] GetHash(string message, bool requiresEncryption);

        /// <summary>
        /// Unlike the string overload, this one has no salt option.
        /// </summary>
        byte[] GetHash(byte[] bytes);
    }
}
