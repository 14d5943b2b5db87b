/*
 * Certificates sit in lists keyed by the pair of store name and location, which Add fills. Both
 * lookups pass the pair's list to the same search helpers that CertificateStore runs on system
 * stores, so thumbprint and distinguished-name matching behave alike in both stores.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace IxlaNo.Certificates
{
    /// <summary>
    /// Holds certificates in memory under a store name and location, as CertificateFileLoader
    /// puts them.
    /// </summary>
    public class InMemoryCertificateStore : ICertificateStore
    {
        /// <summary>
        /// Tuple has value equality, so a new Tuple.Create with the same name and location finds
        /// the existing list.
        /// </summary>
        private readonly Dictionary<Tuple<StoreName, StoreLocation>, List<X509Certificate2>> _stores = new Dictionary<Tuple<StoreName, StoreLocation>, List<X509Certificate2>>();

        public void Add(StoreName storeName, StoreLocation storeLocation, X509Certificate2 certificate)
        {
            var key = Tuple.Create(storeName, storeLocation);
            List<X509Certificate2> certificates;
            // The first certificate for a pair creates its list, and later ones are appended,
            // duplicates included.
            if (!_stores.TryGetValue(key, out certificates))
            {
                certificates = new List<X509Certificate2>();
                _stores.Add(key, certificates);
            }
            certificates.Add(certificate);
        }

        public X509Certificate2 GetByThumbprint(StoreName storeName, StoreLocation storeLocation, string thumbprint)
        {
            return CertificateStore.FindByThumbprint(GetCertificates(storeName, storeLocation), thumbprint);
        }

        public X509Certificate2 GetMostRecentDistinguishedNameCertificate(StoreName storeName, StoreLocation storeLocation, string distinguishedName)
        {
            return CertificateStore.FindMostRecentByDistinguishedName(GetCertificates(storeName, storeLocation), distinguishedName);
        }

        private IEnumerable<X509Certificate2> GetCertificates(StoreName storeName, StoreLocation storeLocation)
        {
            List<X509Certificate2> certificates;
            // A pair with no list gives an empty array, so each lookup returns null instead of
            // throwing.
            if (_stores.TryGetValue(Tuple.Create(storeName, storeLocation), out certificates))
            {
                return certificates;
            }
            return new X509Certificate2[0];
        }
    }
}
