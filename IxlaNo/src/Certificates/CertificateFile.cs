using System.Security.Cryptography.X509Certificates;

namespace IxlaNo.Certificates
{
    /// <summary>
    /// A certificate file (with its password) and the store it is loaded into.
    /// </summary>
    public class CertificateFile
    {
        public StoreName StoreName { get; set; }

        public StoreLocation StoreLocation { get; set; }

        public string File { get; set; }

        public string Password { get; set; }
    }
}
