using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace IxlaNo.IdentityModel
{
    /// <summary>
    /// Opens the store read-only for the lifetime of this object; Dispose must be called to close
    /// it.
    /// </summary>
    public class CertificateStoreReader
        : IDisposable
    {
        private X509Store _store;

        public CertificateStoreReader(StoreName name, StoreLocation location)
        {
            _store = new X509Store(name, location);
            _store.Open(OpenFlags.ReadOnly);
        }

        public void Dispose()
        {
            _store.Close();
        }

        /// <summary>
        /// Returns the certificate in the store with the given subject name. Will protect against multiple matches.
        /// </summary>
        /// <param name="subjectName">subject name (part before first comma) or full name of the X509Certificate2 subject</param>
        public X509Certificate2 Get(string subjectName)
        {
            // Matches the whole distinguished name or its part before the first comma,
            // case-insensitively.
            var certificates = _store.Certificates.Cast<X509Certificate2>()
                .Where(c => c.SubjectName.Name != null && (c.SubjectName.Name.ToLower() == subjectName.ToLower() || c.SubjectName.Name.Split(',')[0].ToLower() == subjectName.ToLower()))
                .ToArray();


            // Zero or several matches both throw, so a renewed certificate left beside the old one
            // fails loudly instead of being picked arbitrarily.
            if (certificates.Length == 0)
            {
                throw new InvalidOperationException(string.Format("No certficate in store '{0}' with SubjectName = '{1}'.", _store.Name, subjectName));
            }

            if (certificates.Length > 1)
            {
                throw new InvalidOperationException(string.Format("More than one certficate in store '{0}' with SubjectName = '{1}'.", _store.Name, subjectName));
            }

            return certificates.Single();
        }

        /// <summary>
        /// Returns the certificate in the store with the given thumbprint. Will protect against multiple matches.
        /// </summary>
        /// <param name="thumbprint">Thumbprint</param>
        public X509Certificate2 GetByThumbprint(string thumbprint)
        {
            // Thumbprints compare case-insensitively, but embedded spaces or separators are not
            // removed.
            var certificates = _store.Certificates.Cast<X509Certificate2>()
                .Where(c => c.Thumbprint != null && c.Thumbprint.Equals(thumbprint, StringComparison.InvariantCultureIgnoreCase))
                .ToArray();


            if (certificates.Length == 0)
            {
                throw new InvalidOperationException(string.Format("No certficate in store '{0}' with Thumbprint = '{1}'.", _store.Name, thumbprint));
            }

            if (certificates.Length > 1)
            {
                throw new InvalidOperationException(string.Format("More than one certficate in store '{0}' with Thumbprint = '{1}'.", _store.Name, thumbprint));
            }

            return certificates.Single();
        }
    }
}
