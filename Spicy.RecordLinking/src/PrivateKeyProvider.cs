using System;
using System.Security.Cryptography;
using IxlaNo.Certificates;
using IxlaNo.Configuration;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Provides access to a locally stored private key. If an encrypting certificate is configured, the
    /// key is unencrypted using that certificate.
    /// </summary>
    public class PrivateKeyProvider
    {
        private readonly PrivateKeyConfiguration _config;
        private readonly ConfiguredCertificateFactory _certificateFactory;

        /// <summary>
        /// Create a new private key provider based on the given configuration.
        /// </summary>
        public PrivateKeyProvider(PrivateKeyConfiguration config)
        {
            _config = config;
            // Without a certificate configured, the key is stored and read as plain Base64.
            if (_config.EncryptingCertificate != null)
            {
                _certificateFactory = new ConfiguredCertificateFactory();
            }
        }

        /// <summary>
        /// Retrieve the exising key.
        /// </summary>
        public byte[] GetKey()
        {
            var key = Convert.FromBase64String(_config.Key);
            var cert = GetCert();
            if (cert != null)
            {
                // The false argument selects PKCS#1 v1.5 padding; it must match the padding
                // GenerateKey uses to encrypt.
                key = ((RSACryptoServiceProvider) cert.PrivateKey).Decrypt(key, false);
            }

            using (var sha1 = SHA1.Create())
            {
                // The SHA-1 of the decrypted key must match the stored thumbprint, which catches a
                // wrong certificate or a damaged key before use. Whitespace around the configured thumbprint is ignored.
                if (!Convert.ToBase64String(sha1.ComputeHash(key)).Equals(_config.Thumbprint?.Trim()))
                {
                    throw new InvalidOperationException("Decrypted key's thumbprint did not match configured thumbprint.");
                }
            }

            return key;
        }

        /// <summary>
        /// Generate a new 32 byte key.
        /// </summary>
        public void GenerateKey()
        {
            byte[] key;
            // An existing key is kept and only re-wrapped, so this also moves a stored key under a
            // newly configured certificate.
            if (string.IsNullOrEmpty(_config.Key))
            {
                key = new byte[32];
                using (var rngcsp = new RNGCryptoServiceProvider())
                {
                    rngcsp.GetBytes(key);
                }
            }
            else
            {
                key = Convert.FromBase64String(_config.Key);
                var existingCert = GetCert();
                if (existingCert != null && !string.IsNullOrEmpty(_config.Thumbprint))
                {
                    using (var sha1 = SHA1.Create())
                    {
                        // A stored key whose bytes do not match the thumbprint is already encrypted.
                        if (!Convert.ToBase64String(sha1.ComputeHash(key)).Equals(_config.Thumbprint.Trim()))
                        {
                            key = ((RSACryptoServiceProvider) existingCert.PrivateKey).Decrypt(key, false);
                        }
                    }
                }
            }

            using (var sha1 = SHA1.Create())
            {
                // The thumbprint is taken from the plain key before encryption, so GetKey can
                // check it after decrypting.
                var thumbprint = sha1.ComputeHash(key);
                var cert = GetCert();
                if (cert != null)
                {
                    key = ((RSACryptoServiceProvider) cert.PublicKey.Key).Encrypt(key, false);
                }

                // The new values are written only to the config object; saving them is left to the
                // caller.
                _config.Key = Convert.ToBase64String(key);
                _config.Thumbprint = Convert.ToBase64String(thumbprint);
            }
        }

        private System.Security.Cryptography.X509Certificates.X509Certificate2 GetCert()
        {
            if (_certificateFactory == null)
            {
                return null;
            }

            return _certificateFactory.GetCertificate(_config.EncryptingCertificate);
        }
    }
}
