/*
 * Supplies a System.Security.Cryptography HashAlgorithm that callers hash with.
 */
using System.Security.Cryptography;

namespace IxlaNo.Encryption
{
    public interface IHashAlgorithmProvider
    {
        HashAlgorithm GetHashAlgorithm();
    }
}
