using System.Security.Cryptography.X509Certificates;

namespace IxlaNo.Certificates
{
    /// <summary>
    /// Finds certificates by store name and location; both lookups return null when nothing
    /// matches.
    /// </summary>
    public interface ICertificateStore
    {
        X509Certificate2 GetByThumbprint(StoreName storeName, StoreLocation storeLocation, string thumbprint);

        X509Certificate2 GetMostRecentDistinguishedNameCertificate(StoreName storeName, StoreLocation storeLocation, string distinguishedName);
    }
}
