using System;
using System.Security.Cryptography;

namespace IxlaNo.Encryption
{
    /// <summary>
    /// Represents a IHashAlgorithmProvider that guarantees a single instance of the HashAlgorithm.
    /// </summary>
    public class SingleInstanceHashAlgorithmProviderWrapper : IHashAlgorithmProvider
    {
        /// <summary>
        /// The inner IHashAlgorithmProvider that will be queried once.
        /// </summary>
        private IHashAlgorithmProvider _innerProvider;

        /// <summary>
        /// The stored instance of the HashAlgorithm that will be used forever.
        /// </summary>
        private HashAlgorithm _hashAlgorithm;

        /// <summary>
        /// Creates a new instance of the SingleInstanceHashAlgorithmProviderWrapper.
        /// </summary>
        /// <param name="innerProvider">
        /// The provider of the HashAlgorithm that will be retrieved once and reused.
        /// </param>
        public SingleInstanceHashAlgorithmProviderWrapper(IHashAlgorithmProvider innerProvider)
        {
            // The inner provider is not asked for an algorithm until the first request.
            _innerProvider = innerProvider;
        }

        /// <summary>
        /// Gets a HashAlgorithm from the provider. The first call initializes
        /// a cached Hashalgorithm and the underlying provider is only invoked
        /// a single time. The instance is returned every subsequent call.
        /// </summary>
        /// <returns>
        /// A HashAlgorithm to use.
        /// </returns>
        public HashAlgorithm GetHashAlgorithm()
        {
            // An algorithm that cannot reuse its transform is replaced before it is handed out
            // again.
            if (_hashAlgorithm == null || (!_hashAlgorithm.CanReuseTransform))
            {
                _hashAlgorithm = _innerProvider.GetHashAlgorithm();
                // The replacement must also be reusable; otherwise callers would share a spent
                // algorithm, so this throws instead.
                if (_hashAlgorithm == null || !_hashAlgorithm.CanReuseTransform)
                    throw new InvalidOperationException("A HashAlgorithmProvider is not providing a valid HashAlgorithm instance.");
            }

            return _hashAlgorithm;
        }
    }
}
