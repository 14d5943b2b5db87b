/*
 * Names which hash algorithm to use, out of three choices.
 */
namespace IxlaNo.Encryption
{
    public enum HashType
    {
        Md5,
        Sha1,
        Sha256
    }
}
