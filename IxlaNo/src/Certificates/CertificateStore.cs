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
            return Find(storeName, storeLocation, certificates => FindByThumbprint(certificates, thumbprint));
        }

        public X509Certificate2 GetMostRecentDistinguishedNameCertificate(StoreName storeName, StoreLocation storeLocation, string distinguishedName)
        {
            return Find(storeName, storeLocation, certificates => FindMostRecentByDistinguishedName(certificates, distinguishedName));
        }

        private static X509Certificate2 Find(StoreName storeName, StoreLocation storeLocation, Func<IEnumerable<X509Certificate2>, X509Certificate2> find)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return find(store.Certificates.Cast<X509Certificate2>());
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
