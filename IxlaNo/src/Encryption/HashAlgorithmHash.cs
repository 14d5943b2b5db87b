/*
 * Hashes data by chaining the supplied hash algorithms, with each algorithm hashing the previous
 * one's output in the providers' enumeration order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IxlaNo.Encryption
{
  public class HashAlgorithmHash : IHash
  {
    private IEnumerable<IHashAlgorithmProvider> _hashAlgorithmProviders;

    public HashAlgorithmHash(IEnumerable<IHashAlgorithmProvider> hashAlgorithmProviders)
    {
      _hashAlgorithmProviders = hashAlgorithmProviders;
    }

    public HashAlgorithmHash(params IHashAlgorithmProvider[] hashAlgorithmProviders) : this(hashAlgorithmProviders.AsEnumerable())
    {
    }

    public byte[] GetHash(string message, bool requiresEncryption)
    {
      // Strings are encoded as UTF-16 little-endian bytes before hashing.
      byte[] bytes = System.Text.Encoding.Unicode.GetBytes(message);
      return GetHash(bytes);
    }

    public byte[] GetHash(byte[] bytes)
    {
      // With no providers the input bytes come back unchanged; with providers A then B, the result
      // is B(A(bytes)).
      foreach (IHashAlgorithmProvider hashAlgorithmProvider in _hashAlgorithmProviders)
      {
        // Each provider is asked for a fresh algorithm on every call, and that instance is
        // disposed after one use.
        using (HashAlgorithm hashAlgorithm = hashAlgorithmProvider.GetHashAlgorithm())
        {
          bytes = hashAlgorithm.ComputeHash(bytes);
        }
      }
      return bytes;
    }
  }
}
