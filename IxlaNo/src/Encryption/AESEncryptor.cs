/*
 * Encrypts and decrypts byte arrays with AES in CBC mode, using a caller-supplied key and one
 * fixed IV shared by every instance. Each call builds its own cipher object and streams, so an
 * instance keeps no state beyond the key and IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace IxlaNo.Encryption
{
    /// <summary>
    /// An IDataEncryptor implementation that encrypts with AES.
    /// </summary>
    public class AESEncryptor : IDataEncryptor
    {
        private readonly byte[] _key;
        private readonly byte[] _iv = { 0x0B, 0x5B, 0x16, 0x49, 0x36, 0x39, 0x06, 0x0D, 0x48, 0x25, 0x63, 0x05, 0x15, 0x53, 0x24, 0x2A };

        /// <summary>
        /// Instantiates a new AESEncryptor with the given key.
        /// </summary>
        /// <param name="key"></param>
        public AESEncryptor(byte[] key)
        {
            if (key == null) { throw new ArgumentNullException(); }

            // The array is kept by reference, and its length is checked only when a call assigns
            // it to the cipher's Key, so a size other than 16, 24 or 32 bytes fails there.
            _key = key;
        }

        /// <summary>
        /// Encrypts the plainText using AES
        /// </summary>
        public byte[] Encrypt(byte[] plainText)
        {
            if (plainText == null) { throw new ArgumentNullException(); }

            // Padding is left at the PKCS7 default, so the ciphertext is the plaintext rounded up
            // to whole 16-byte blocks: 20 bytes give 32, and 16 bytes also give 32.
            using (var rijndael = new RijndaelManaged() { Mode = CipherMode.CBC, Key = _key, IV = _iv })
            using (var memoryStream = new MemoryStream(plainText.Length * 3))
            using (var encryptionStream = new CryptoStream(memoryStream, rijndael.CreateEncryptor(), CryptoStreamMode.Write))
            {
                encryptionStream.Write(plainText, 0, plainText.Length);
                // Pads and writes the last block; without this the output would lack its final
                // block.
                encryptionStream.FlushFinalBlock();
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Decrypts the cipherText using AES
        /// </summary>
        public byte[] Decrypt(byte[] cipherBytes)
        {
            if (cipherBytes == null) { throw new ArgumentNullException(); }

            using (var rijndael = new RijndaelManaged() { Mode = CipherMode.CBC, Key = _key, IV = _iv })
            using (var memoryStream = new MemoryStream(cipherBytes.Length))
            using (var decryptionStream = new CryptoStream(memoryStream, rijndael.CreateDecryptor(), CryptoStreamMode.Write))
            {
                decryptionStream.Write(cipherBytes, 0, cipherBytes.Length);
                // Checks and removes the padding, so a wrong key or damaged input tends to throw a
                // CryptographicException here.
                decryptionStream.FlushFinalBlock();
                return memoryStream.ToArray();
            }
        }
    }
}
