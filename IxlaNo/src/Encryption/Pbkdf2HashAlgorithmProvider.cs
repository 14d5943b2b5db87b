namespace IxlaNo.Encryption
{
    /// <summary>
    /// Represents a provider of a HashAlgorithm that uses the Pbkdf2 algorithm.
    /// </summary>
    public class Pbkdf2HashAlgorithmProvider : IHashAlgorithmProvider
    {
        /// <summary>
        /// The inner provider used for actually keying the hash
        /// </summary>
        private IHashAlgorithmProvider _innerProvider;

        /// <summary>
        /// The iteration count for pbkdf2
        /// </summary>
        private int _iterationCount;

        /// <summary>
        /// Creates an instance of the Pbkdf2HashAlgorithmProvider.
        /// </summary>
        public Pbkdf2HashAlgorithmProvider(IHashAlgorithmProvider innerProvider, int iterationCount)
        {
            _innerProvider = innerProvider;
            _iterationCount = iterationCount;
        }

        /// <summary>
        /// Gets a HashAlgorithm from the provider.
        /// </summary>
        /// <returns>
        /// A new Pbkdf2 instance accessing the innerProvider.
        /// </returns>
        public System.Security.Cryptography.HashAlgorithm GetHashAlgorithm()
        {
            // Each call returns a new Pbkdf2 whose output length equals the inner hash size and
            // which wraps the inner provider on its own.
            return new Pbkdf2(_innerProvider, _iterationCount);
        }
    }
}
