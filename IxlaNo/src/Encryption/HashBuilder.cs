using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxlaNo.Encryption
{
    /// <summary>
    /// Represents a type of class that can construct byte[] for use in Hashing.
    /// The order of the bytes constructed is the same as the order methods are 
    /// called.
    /// </summary>
    public class HashBuilder
    {
        /// <summary>
        /// The HashAlgorithm to use.
        /// </summary>
        private readonly HashAlgorithm _hashAlgorithm = SHA1.Create();

        /// <summary>
        /// Appends a boolean to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(bool value)
        {
            // BitConverter uses the machine's byte order, so multi-byte values hash differently on
            // big-endian hosts.
            return this.Append(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Appends a character to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(char value)
        {
            return this.Append(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Appends a double to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(double value)
        {
            return this.Append(BitConverter.GetBytes(value));
        }
        
        /// <summary>
        /// Appends a float to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(float value)
        {
            return this.Append(BitConverter.GetBytes(value));
        }
        
        /// <summary>
        /// Appends an integer to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(int value)
        {
            return this.Append(BitConverter.GetBytes(value));
        }
        
        /// <summary>
        /// Appends a long to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(long value)
        {
            return this.Append(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Appends a short to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(short value)
        {
            return this.Append(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Appends an unsigned integer to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(uint value)
        {
            return this.Append(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Appends an unsigned long to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(ulong value)
        {
            return this.Append(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// Appends an unsigned short to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(ushort value)
        {
            return this.Append(BitConverter.GetBytes(value));
        }
        
        /// <summary>
        /// Appends an IEnumerable of strings to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(IEnumerable<string> values, bool ignoreCase)
        {
            // The count is appended after the items, so a null sequence and an empty one both add
            // only a zero count.
            int count = 0;

            if (values != null)
            {
                foreach (var item in values)
                {
                    this.Append(item, ignoreCase);
                    count++;
                }
            }
            
            return this.Append(count);
        }

        /// <summary>
        /// Appends a string to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(string value, bool ignoreCase)
        {
            // Null is hashed exactly like an empty string, so the two give the same result.
            string nonEmptyValue = value ?? String.Empty;
            // Lower-casing with the invariant culture keeps ignoreCase hashes the same under every
            // locale.
            string adjustedValue = ignoreCase ? nonEmptyValue.ToLowerInvariant() : nonEmptyValue;
            
            return this.Append(UTF8Encoding.UTF8.GetBytes(adjustedValue));            
        }

        /// <summary>
        /// Appends an array of bytes to the hashing algorithm.
        /// </summary>
        public HashBuilder Append(byte[] buffer)
        {
            // Input bytes are fed into the running hash in call order, so the order of Append
            // calls changes the result. A null buffer throws.
            _hashAlgorithm.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
            return this;
        }

        /// <summary>
        /// Gets the byte[] from the underlying HashAlgorithm instance.
        /// </summary>
        /// <returns>
        /// The byte[] from the underlying HashAlgorithm.
        /// </returns>
        public byte[] GetHash()
        {
            // TransformFinalBlock needs an array even when no data is left, hence the empty one.
            _hashAlgorithm.TransformFinalBlock(new byte[] { }, 0, 0);            
            return _hashAlgorithm.Hash;
        }
    }
}
