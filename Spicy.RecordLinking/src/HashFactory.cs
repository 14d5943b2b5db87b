using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using IxlaNo.Configuration;
using IxlaNo.Encryption;

namespace Spicy.RecordLinking
{        
    public class HashFactory
    {
        /// <summary>
        /// Create an IHash implementation based on configuration data
        /// </summary>
        /// <param name="hashConfiguration">hash configuration</param>
        /// <returns>an IHash implementation</returns>
        public static IHash Create(HashConfiguration hashConfiguration)
        {
            // Wraps the single configuration so both overloads share one path.
            return HashFactory.Create((new List<HashConfiguration> { hashConfiguration }));
        }

        /// <summary>
        /// Create an IHash implementation based on configuration data
        /// </summary>
        /// <param name="hashConfigurations">hash configurations</param>
        /// <returns>an IHash implementation</returns>
        public static IHash Create(IEnumerable<HashConfiguration> hashConfigurations)
        {
            // Null or empty configuration yields a no-op hash rather than an error.
            if (hashConfigurations == null || !hashConfigurations.Any())
            {
                return new HashAlgorithmNone();
            }
            else
            {
                // One provider per configuration, kept in the given order.
                return new HashAlgorithmHash(hashConfigurations.Select(h => HashFactory.GetProvider(h)).ToArray());
            }
        }
        
        private static IHashAlgorithmProvider GetProvider(HashConfiguration hashConfiguration)
        {
            // Zero or negative iterations are rejected before any key work is done.
            if (hashConfiguration.Iterations < 1)
            {
                throw new ConfigurationErrorsException("HashConfiguration.Iterations must be at least 1.");
            }

            IHashAlgorithmProvider provider;
            if (!hashConfiguration.UseKey)
            {
                // Keyless hashing has no iteration support, so any value other than 1 is a
                // configuration error.
                if (hashConfiguration.Iterations != 1)
                {
                    throw new ConfigurationErrorsException("Keyless hash algorithm configuration must use an Iterations setting of 1.");
                }
                provider = new KeylessHashAlgorithmProvider(hashConfiguration.Type);
            }
            else 
            {
                // A blank thumbprint means no key exists yet. A key is generated and reported in
                // the exception so it can be copied into config; startup still fails until then.
                // A missing Key element or Thumbprint counts as blank.
                hashConfiguration.Key = hashConfiguration.Key ?? new PrivateKeyConfiguration();
                if (String.IsNullOrWhiteSpace(hashConfiguration.Key.Thumbprint)) 
                {
                    var keyProvider = new PrivateKeyProvider(hashConfiguration.Key);
                    keyProvider.GenerateKey();
                    throw new ConfigurationErrorsException(
                        String.Format(
                            "A keyed hash configuration is missing its key, so one has been generated (and signed if a cert was provided). " +
                            "Please update all relevant deployment & config files.\nKey: {0}\nThumbprint: {1}", 
                            hashConfiguration.Key.Key, 
                            hashConfiguration.Key.Thumbprint));
                }

                var key = new PrivateKeyProvider(hashConfiguration.Key).GetKey();

                provider = new HmacHashAlgorithmProvider(hashConfiguration.Type, key);
                // Iterations of exactly 1 use plain HMAC; above 1 the HMAC provider is wrapped for
                // PBKDF2 with that count.
                if (hashConfiguration.Iterations > 1)
                {
                    provider = new Pbkdf2HashAlgorithmProvider(provider, hashConfiguration.Iterations);
                }
            }
            return provider;
        }
    }
}
