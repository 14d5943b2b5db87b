using System;
using System.Security.Cryptography;

namespace IxlaNo.Encryption
{
    /// <summary>
    /// Represents a provider of HashAlgorithms that have no keys.
    /// </summary>
    public class KeylessHashAlgorithmProvider : IHashAlgorithmProvider
    {
        /// <summary>
        /// The hash code to create.
        /// </summary>
        private HashType _type;

        /// <summary>
        /// Creates a KeylessHashAlgorithmProvider of the specified type.
        /// </summary>
        public KeylessHashAlgorithmProvider(HashType type)
        {
            _type = type;
        }

        /// <summary>
        /// Gets a keyless HashAlgorithm for the type used in construction.
        /// </summary>
        /// <returns>
        /// A type of: <see cref="HashAlgorithm"/>.
        /// </returns>
        /// <exception cref="System.ArgumentException">
        /// An argument was used in constructing the object that isn't known.
        /// </exception>
        public HashAlgorithm GetHashAlgorithm()
        {
            // Each call creates a new algorithm, so the caller owns it and should dispose it.
            switch (_type)
            {
                case HashType.Md5:
                    return MD5.Create();
                case HashType.Sha1:
                    return SHA1.Create();
                case HashType.Sha256:
                    return SHA256.Create();
                default:
                    // An unknown type is reported only here, not when the provider is constructed.
                    throw new ArgumentException("Invalid HashType requested");
            }
        }
    }
}
