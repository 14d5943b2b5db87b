using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace IxlaNo.Encryption
{
    /// <summary>
    /// A password-based key derivation functionality.
    /// </summary>
    public class Pbkdf2 : HashAlgorithm
    {
        /// <summary>
        /// The iteration count to use for Pbkdf2.
        /// </summary>
        private int _iterationCount;

        /// <summary>
        /// The number of bytes to output.
        /// </summary>
        private int _outputByteCount;

        /// <summary>
        /// The number of bytes output by the inner hash result.
        /// </summary>
        /// <remarks>
        /// In RFC2898, this is hLen
        /// </remarks>
        private int _innerHashResultByteCount;

        /// <summary>
        /// The hash algorithm provider to use.
        /// </summary>
        private IHashAlgorithmProvider _hashAlgorithmProvider;

        /// <summary>
        /// Creates an instance of the Pbkdf2 algorithm specifying the hash type, iteration count, and output byte count.
        /// </summary>
        /// <param name="hashType">The type of hash algorithm to use.</param>
        /// <param name="key">The HMAC key to use.</param>
        /// <param name="iterationCount">The number of iterations to perform within the algorithm.</param>
        /// <param name="outputByteCount">The amount of bytes to return from the algorithm.</param>
        public Pbkdf2(HashType hashType, byte[] key, int iterationCount, int outputByteCount) : 
            this(new HmacHashAlgorithmProvider(hashType, key),iterationCount, outputByteCount)
        { }

        /// <summary>
        /// Creates an instance of the Pbkdf2 class specifying the hash algorithm provider and iteration count.
        /// </summary>
        /// <param name="hashAlgorithmProvider">
        /// The provider of the hash algorithm to use.
        /// </param>
        /// <param name="iterationCount">
        /// The number of iterations to run hashing the hashes.
        /// </param>
        public Pbkdf2(IHashAlgorithmProvider hashAlgorithmProvider, int iterationCount)
            : this(hashAlgorithmProvider, iterationCount, hashAlgorithmProvider.GetHashAlgorithm().HashSize / 8)
        { }

        /// <summary>
        /// Creates an instance of the Pbkdf2 class specifying the hashType, iteration count, and output size.
        /// </summary>
        /// <param name="hashAlgorithmProvider">
        /// The provider of the hash algorithm to use.
        /// </param>
        /// <param name="iterationCount">
        /// The number of iterations to run hashing the hashes.
        /// </param>
        /// <param name="outputByteCount">
        /// The amount of bytes to return from the algorithm.
        /// </param>
        public Pbkdf2(IHashAlgorithmProvider hashAlgorithmProvider, int iterationCount, int outputByteCount)
        {
            // Wrapping makes every GetHashAlgorithm call below reuse one inner algorithm instead
            // of creating one per iteration.
            _hashAlgorithmProvider = new SingleInstanceHashAlgorithmProviderWrapper(hashAlgorithmProvider);
            _outputByteCount = outputByteCount;
            _iterationCount = iterationCount;
            // This is the inner hash size in bytes; for example, a 160-bit result gives 20.
            _innerHashResultByteCount = _hashAlgorithmProvider.GetHashAlgorithm().HashSize / 8;
        }

        /// <summary>
        /// Represents the buffer that stores the data to hash.
        /// </summary>
        private List<byte> _bytesToHash = new List<byte>();

        /// <summary>
        /// Resets the key "buffer" that is maintained while hashing is in process. When the hash is
        /// completed, the necessary information is discarded.
        /// </summary>
        public override void Initialize() 
        {            
            _bytesToHash.Clear();
        }

        /// <summary>
        /// Gets whether the transformation can be reused.
        /// </summary>
        /// <value>
        /// Always returns true.
        /// </value>
        public override bool CanReuseTransform
        {
            // Initialize clears the buffer, so one instance can run several hashes one after
            // another.
            get { return true; }
        }

        /// <summary>
        /// Gets the expected size of the hash.
        /// </summary>
        public override int HashSize
        {
            // HashSize is reported in bits; for example, 32 output bytes give 256.
            get { return _outputByteCount * 8;  }
        }

        /// <summary>
        /// Adds the specified part of the array to the buffer of data to hash.
        /// </summary>
        /// <param name="array">
        /// The data to hash.
        /// </param>
        /// <param name="ibStart">
        /// Begin hashing at this location within the array.
        /// </param>
        /// <param name="cbSize">
        /// Hash this many bytes within the array.
        /// </param>
        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Input is only buffered here; all derivation work happens in HashFinal.
            _bytesToHash.AddRange(array.Skip(ibStart).Take(cbSize));
        }

        /// <summary>
        /// Finalizes the hash from the data passed in through HashCore.
        /// </summary>
        /// <returns>
        /// The finalized hash result.
        /// </returns>
        protected override byte[] HashFinal()
        {
            byte[] buffer = new byte[_outputByteCount];

            // For example, 50 output bytes with a 20-byte inner hash give 2 full blocks and a last
            // block of 10 bytes.
            int blockCount = _outputByteCount / _innerHashResultByteCount;
            int lastBlockLength = _outputByteCount - (blockCount * _innerHashResultByteCount);

            // The four extra bytes at the end hold the block index for each block.
            byte[] keyWithExtensionSpace = new byte[_bytesToHash.Count + 4]; // add room for uint block index
            _bytesToHash.CopyTo(keyWithExtensionSpace);
            // The buffer is emptied before hashing, so the next computation starts empty even if
            // this one throws.
            _bytesToHash.Clear();

            for (int i = 0; i < blockCount; i++)
            {
                // Block indexes start at 1, not 0.
                SetBigEndianBlockIndex(keyWithExtensionSpace, i + 1);
                HashBlock(keyWithExtensionSpace).CopyTo(buffer, i * _innerHashResultByteCount);
            }

            // Only the first lastBlockLength bytes of the extra block are kept.
            if (lastBlockLength > 0)
            {
                SetBigEndianBlockIndex(keyWithExtensionSpace, blockCount + 1);
                Array.Copy(HashBlock(keyWithExtensionSpace), 0, buffer, blockCount * _innerHashResultByteCount, lastBlockLength);
            }

            return buffer;
        }

        /// <summary>
        /// Hashes the block and returns the result.
        /// </summary>
        /// <param name="bytesToHash">
        /// The key that is used when hashing.
        /// </param>
        /// <returns>
        /// The hashed result.
        /// </returns>
        private byte[] HashBlock(byte[] bytesToHash)
        {
            byte[] combinedHashes = new byte[_innerHashResultByteCount];

            // The first pass hashes the message plus index, and later passes hash the previous
            // result. With an iteration count of zero or less, the block stays all zero bytes.
            for (int i = 0; i < _iterationCount; i++)
            {
                // The same wrapped algorithm serves every pass, which is why the wrapper insists
                // on CanReuseTransform.
                byte[] currentHash = _hashAlgorithmProvider.GetHashAlgorithm().ComputeHash(bytesToHash);

                BytewiseExclusiveOr(combinedHashes, currentHash);

                // Each result becomes the input of the next pass, while the XOR sum collects every
                // result.
                bytesToHash = currentHash;
            }

            return combinedHashes;
        }

        /// <summary>
        /// Sets the block index at the end of the key.
        /// </summary>
        /// <param name="keyWithBlockIndex">
        /// The key to loop over.
        /// </param>
        /// <param name="blockIndex">
        /// The block index of the current computation.
        /// </param>
        private static void SetBigEndianBlockIndex(byte[] keyWithBlockIndex, int blockIndex)
        {
            for (int i = 0; i < 4; i++)
            {
                // The lowest byte goes last, so index 1 becomes 00 00 00 01.
                keyWithBlockIndex[keyWithBlockIndex.Length - i - 1] = (Byte)(blockIndex >> (i * 8));
            }
        }

        /// <summary>
        /// Does a byte-wise XOR (exclusive or)
        /// </summary>
        /// <param name="result">
        /// The byte[] to exclsively or into (returns values here)
        /// </param>
        /// <param name="newBytes">
        /// The collection of bytes to XOR into the result byte[]
        /// </param>
        private static void BytewiseExclusiveOr(byte[] result, byte[] newBytes)
        {
            // Only result.Length bytes are combined, so newBytes must be at least that long.
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = (byte)(result[i] ^ newBytes[i]);
            }
        }
    }
}
