/*
 * Describes in XML where to find a certificate: the store element becomes a Windows-store or a
 * file-store configuration by its element name, and store location, store name, distinguished name
 * or thumbprint select the certificate.
 */
namespace IxlaNo.Configuration
{
    using System.Security.Cryptography.X509Certificates;
    using System.Xml.Serialization;

    public class CertificateConfiguration
    {
        /// <summary>
        /// The element name picks the concrete type: WindowsCertificateStore or
        /// FileCertificateStore.
        /// </summary>
        [XmlElement("WindowsCertificateStore", Type = typeof (WindowsCertificateStoreConfiguration))]
        [XmlElement("FileCertificateStore", Type = typeof (FileCertificateStoreConfiguration))]
        public CertificateStoreConfiguration Store { get; set; }

        [XmlAttribute("StoreLocation")]
        public StoreLocation StoreLocation { get; set; }

        [XmlAttribute("StoreName")]
        public StoreName StoreName { get; set; }

        public string DistinguishedName { get; set; }

        public string Thumbprint { get; set; }
    }

    /// <summary>
    /// XmlInclude tells the serializer about both derived types when it meets the abstract base.
    /// </summary>
    [XmlInclude(typeof(WindowsCertificateStoreConfiguration))]
    [XmlInclude(typeof(FileCertificateStoreConfiguration))]
    public abstract class CertificateStoreConfiguration
    {
    }

    public class WindowsCertificateStoreConfiguration : CertificateStoreConfiguration
    {
    }

    public class FileCertificateStoreConfiguration : CertificateStoreConfiguration
    {
        /// <summary>
        /// Each file is written as a CertificateFile element inside the CertificateFiles array
        /// element.
        /// </summary>
        [XmlArrayItem("CertificateFile")]
        public CertificateFileConfiguration[] CertificateFiles { get; set; }
    }

    public class CertificateFileConfiguration
    {
        [XmlAttribute]
        public string File { get; set; }
        
        [XmlAttribute]
        public StoreLocation StoreLocation { get; set; }

        [XmlAttribute]
        public StoreName StoreName { get; set; }

        [XmlAttribute]
        public string Password { get; set; }
    }
}
