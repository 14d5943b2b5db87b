/*
 * Encrypts text into bytes and decrypts bytes back into text.
 */
namespace IxlaNo.Encryption
{
    public interface IStringEncryptor
    {
        byte[] Encrypt(string plainText);
        string Decrypt(byte[] cipherBytes);
    }
}
