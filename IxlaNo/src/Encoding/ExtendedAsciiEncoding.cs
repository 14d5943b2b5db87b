/*
 * Exposes one shared Encoding for Windows code page 1252, built once.
 */
namespace IxlaNo.Encoding
{
    public class ExtendedAsciiEncoding
    {
        public static System.Text.Encoding Instance { get; } =
            System.Text.Encoding.GetEncoding(1252);
    }
}
