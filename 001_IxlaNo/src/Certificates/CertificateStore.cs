using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace IxlaNo.Certificates
{
    /// <summary>
    /// Looks certificates up in the system (Windows) certificate stores, opened read-only for each
    /// lookup.
    /// </summary>
    public class CertificateStore : ICertificateStore
    {
        public X509Certificate2 GetByThumbprint(StoreName storeName, StoreLocation storeLocation, string thumbprint)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return FindByThumbprint(store.Certificates.Cast<X509Certificate2>(), thumbprint);
            }
            finally
            {
                store.Close();
            }
        }

        public X509Certificate2 GetMostRecentDistinguishedNameCertificate(StoreName storeName, StoreLocation storeLocation, string distinguishedName)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return FindMostRecentByDistinguishedName(store.Certificates.Cast<X509Certificate2>(), distinguishedName);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Thumbprints compare case-insensitively, as in CertificateStoreReader.
        /// </summary>
        internal static X509Certificate2 FindByThumbprint(IEnumerable<X509Certificate2> certificates, string thumbprint)
        {
            return certificates.FirstOrDefault(c => c.Thumbprint != null && c.Thumbprint.Equals(thumbprint, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Matches the whole distinguished name case-insensitively; of several matches (a renewed
        /// certificate beside the old one) the latest issued wins.
        /// </summary>
        internal static X509Certificate2 FindMostRecentByDistinguishedName(IEnumerable<X509Certificate2> certificates, string distinguishedName)
        {
            return certificates
                .Where(c => c.SubjectName.Name != null && c.SubjectName.Name.Equals(distinguishedName, StringComparison.InvariantCultureIgnoreCase))
                .OrderByDescending(c => c.NotBefore)
                .FirstOrDefault();
        }
    }
}
