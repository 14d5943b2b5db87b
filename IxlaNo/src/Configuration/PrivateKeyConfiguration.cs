/*
 * Key settings from XML: the key as an attribute, plus an encrypting certificate under a
 * Certificate element and a thumbprint.
 */
namespace IxlaNo.Configuration
{
    using System.Xml.Serialization;

    public class PrivateKeyConfiguration
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlElement("Certificate")]
        public CertificateConfiguration EncryptingCertificate { get; set; }
 
        public string Thumbprint { get; set; }
    }
}
