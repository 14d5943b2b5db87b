using System;
using System.Text;

namespace IxlaNo.Encryption
{
    /// <summary>
    /// An string encryptor which converts
    /// from string to byte[] expecting the text to be UTF-8 encoded.
    /// </summary>
    public class UTF8DataEncryptorDecorator : IStringEncryptor
    {
        private IDataEncryptor _encryptor;

        /// <summary>
        /// Creates a new string encryptor around the given data encryptor.
        /// </summary>
        public UTF8DataEncryptorDecorator(IDataEncryptor encryptor)
        {
            if (encryptor == null) { throw new ArgumentNullException(); }

            _encryptor = encryptor;
        }

        /// <summary>
        /// Gets the cipher text given the plain text, UTF-8 encoded.
        /// </summary>
        public byte[] Encrypt(string plainText)
        {            
            // Null is encrypted as an empty string, so it decrypts to an empty string, not null.
            plainText = plainText ?? String.Empty;

            byte[] plainBytes = UTF8Encoding.UTF8.GetBytes(plainText);

            return _encryptor.Encrypt(plainBytes);
        }

        /// <summary>
        /// Gets a string of the plain text given the cipher text, UTF-8 encoded.
        /// </summary>
        public string Decrypt(byte[] cipherBytes)
        {            
            // Decrypted bytes that are not valid UTF-8 are replaced with substitute characters,
            // not rejected.
            return UTF8Encoding.UTF8.GetString(_encryptor.Decrypt(cipherBytes));
        }

        /// <summary>
        /// Gets the wrapped IDataEncryptor.
        /// </summary>
        public IDataEncryptor UnderlyingEncryptor
        {
            get { return _encryptor; }
        }
    }
}
