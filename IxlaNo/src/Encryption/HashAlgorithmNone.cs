using System;
using System.Security.Cryptography;
using System.Text;

namespace IxlaNo.Encryption
{
    /// <summary>
    /// A helper class that provides static areas that contain information
    /// about the hashing to use when no cryptography is needed.
    /// </summary>       
    public class HashAlgorithmNone : IHash
    {
        /// <summary>
        /// The key used for the AESEncryptor.
        /// </summary>
        private static byte[] _encryptorKey = new byte[] {
                0x00,   0x00,   0x00,   0x00,   0x00,   0x00,   0x00,   0x00,   
                0x00,   0x00,   0x00,   0x00,   0x00,   0x00,   0x00,   0x00,
                0x00,   0x00,   0x00,   0x00,   0x00,   0x00,   0x00,   0x00,
                0x00,   0x00,   0x00,   0x00,   0x00,   0x00,   0x00,   0x00,
            };

        /// <summary>
        /// Contains the encryptor to use to "hash" the message.
        /// </summary>
        private readonly IDataEncryptor _encryptor;

        /// <summary>
        /// Creates a new instance of the HashAlgorithmNone class.
        /// </summary>
        public HashAlgorithmNone()
        {
            // Each instance builds its own encryptor from the shared static key.
            _encryptor = new AESEncryptor(_encryptorKey);
        }

        /// <summary>
        /// Gets the Byte array of the hashed ("encryptized") message.
        /// </summary>
        /// <param name="message">
        /// The message to transform.
        /// </param>
        /// <param name="requiresEncryption">
        /// Specifies whether the transformation requires encryption.
        /// </param>
        /// <returns>
        /// The results of the transformation.
        /// </returns>
        public byte[] GetHash(string message, bool requiresEncryption)
        {            
            // A null message throws here, before the encryption flag is looked at.
            var messageBytes = System.Text.Encoding.UTF8.GetBytes(message);
            // Without encryption the result is only the UTF-8 bytes of the message, so it can be
            // decoded straight back.
            return requiresEncryption ? _encryptor.Encrypt(messageBytes) : messageBytes;
        }

        /// <summary>
        /// Gets the Byte array of the hashed ("encryptized") message.
        /// </summary>
        /// <param name="bytes">
        /// The Byte array to transform.
        /// </param>
        /// <returns>
        /// The results of the transformation.
        /// </returns>
        public byte[] GetHash(byte[] bytes)
        {            
            // Byte input is returned unchanged; the caller gets the same array instance back.
            return bytes;
        }
    }
}
