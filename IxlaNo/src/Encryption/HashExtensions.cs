using System;
using System.Security.Cryptography;

namespace IxlaNo.Encryption
{
    /// <summary>
    /// Provides extension helper methods for hashing functionality.
    /// </summary>
    public static class HashExtensions
    {
        /// <summary>
        /// Gets the base64 encoded string of the hashed message.
        /// </summary>
        /// <param name="hash">
        /// The hash object that will be used to encode the result.
        /// </param>
        /// <param name="message">
        /// The message that will be hashed and base64 encoded.
        /// </param>
        /// <returns>
        /// The base64 encoded hash of the message.
        /// </returns>
        public static string GetBase64Hash(this IHash hash, string message)
        {
            // The flag is always false here, so the message is never encrypted; with
            // HashAlgorithmNone this is the base64 of the UTF-8 text.
            return Convert.ToBase64String(hash.GetHash(message, false));
        }        
    }
}
