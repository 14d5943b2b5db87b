using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace IxlaNo.Certificates
{
    public class CertificateFileLoader
    {
        /// <summary>
        /// Reads each file (a PFX/PKCS#12 with its password, or a plain certificate) into the store
        /// under its store name and location; a missing or unreadable file throws.
        /// </summary>
        public void Load(List<CertificateFile> certificateFiles, InMemoryCertificateStore store)
        {
            foreach (var certificateFile in certificateFiles)
            {
                var certificate = new X509Certificate2(certificateFile.File, certificateFile.Password);
                store.Add(certificateFile.StoreName, certificateFile.StoreLocation, certificate);
            }
        }
    }
}
