/*
 * Resolves an X509 certificate from configuration. GetCertificate first builds a store through
 * GetStore, which picks the operating system store for Windows store settings or loads the listed
 * files into an in-memory store. It then searches that store by thumbprint and, failing that, by
 * distinguished name.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using IxlaNo.Certificates;
using IxlaNo.Configuration;
using IxlaNo.Encryption;

namespace Spicy.RecordLinking
{        
    public class ConfiguredCertificateFactory
    {
        public X509Certificate2 GetCertificate(CertificateConfiguration config)
        {
            ICertificateStore store = this.GetStore(config.Store);

            X509Certificate2 certificate = null;
            // A set thumbprint is tried first. The distinguished name is tried only if the
            // thumbprint is empty or matched nothing, and the store's most recent certificate for
            // that name is taken.
            if (!String.IsNullOrEmpty(config.Thumbprint))
            {
                certificate = store.GetByThumbprint(config.StoreName, config.StoreLocation, config.Thumbprint);
            }
            if (certificate == null && !String.IsNullOrEmpty(config.DistinguishedName))
            {
                certificate = store.GetMostRecentDistinguishedNameCertificate(
                    config.StoreName, config.StoreLocation, config.DistinguishedName);
            }
            // The certificate is also null here when both settings are empty; the message lists
            // both values so the wrong one can be spotted.
            if (certificate == null)
            {
                throw new InvalidOperationException(String.Format(
                    "Could not find a certificate in {0}.{1} with name '{2}' or thumbprint'{3}'",
                    config.StoreName,
                    config.StoreLocation,
                    config.DistinguishedName,
                    config.Thumbprint));
            }

            return certificate;
        }

        public ICertificateStore GetStore(CertificateStoreConfiguration config)
        {
            if (config is WindowsCertificateStoreConfiguration)
            {
                return new CertificateStore();
            }
            else
            {
                FileCertificateStoreConfiguration fileStoreConfig = config as FileCertificateStoreConfiguration;
                if (fileStoreConfig != null)
                {
                    InMemoryCertificateStore store = new InMemoryCertificateStore();
                    // Each configured file entry is copied field by field into a CertificateFile,
                    // and the loader fills the store before it is returned.
                    var certificateFiles = fileStoreConfig.CertificateFiles.Select(s => new CertificateFile
                    {
                        StoreName = s.StoreName,
                        StoreLocation = s.StoreLocation,
                        File = s.File,
                        Password = s.Password,
                    }).ToList();
                    new CertificateFileLoader().Load(certificateFiles, store);
                    return store;
                }
                else
                {
                    // A null configuration also ends up here, since is and as both reject null.
                    throw new ArgumentException("Unknown type of certificate store configuration.");
                }
            }
        }
    }
}
