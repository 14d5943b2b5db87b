/*
 * Encrypts and decrypts raw byte arrays as a pair of operations.
 */
namespace IxlaNo.Encryption
{
    public interface IDataEncryptor
    {
        byte[] Encrypt(byte[] plainBytes);
        byte[] Decrypt(byte[] cipherBytes);
    }
}
