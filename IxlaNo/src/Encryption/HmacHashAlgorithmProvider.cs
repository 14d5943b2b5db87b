using System;
using System.Security.Cryptography;

namespace IxlaNo.Encryption
{
    /// <summary>
    /// Maintains functionality to get a HashAlgorithm provider which provides 
    /// another HashAlgorithm through which hashes can be aquired with a key.
    /// </summary>
    public class HmacHashAlgorithmProvider : IHashAlgorithmProvider
    {
        /// <summary>
        /// The type of hash algorithm to create.
        /// </summary>
        private HashType _type;

        /// <summary>
        /// The byte[] to key off of for the hashing.
        /// </summary>
        private byte[] _key;

        /// <summary>
        /// Creates an instance of the HmacHashAlgorithmProvider class.
        /// </summary>
        /// <param name="type">
        /// The type of HashAlgorithm to create.
        /// </param>
        /// <param name="key">
        /// The Byte array to key off of when providing HashAlgorithms.
        /// </param>
        public HmacHashAlgorithmProvider(HashType type, byte[] key)
        {
            _type = type;
            _key = key;
        }

        /// <summary>
        /// Gets a HashAlgorithm.
        /// </summary>
        /// <returns>
        /// A HashAlgorithm that uses the specified hash construction and HMAC key.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// An argument was used in constructing the object that isn't known.
        /// </exception>
        public HashAlgorithm GetHashAlgorithm()
        {
            switch (_type)
            {
                case HashType.Md5:
                    return new HMACMD5(_key);
                case HashType.Sha1:
                    return new HMACSHA1(_key);
                case HashType.Sha256:
                    return new HMACSHA256(_key);
                default:
                    throw new ArgumentException("Invalid HashType requested");
            }
        }
    }
}
