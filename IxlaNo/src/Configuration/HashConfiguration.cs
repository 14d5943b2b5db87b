/*
 * Selects a hash type, iteration count and whether to use a key, with the key settings as a child
 * element.
 */
namespace IxlaNo.Configuration
{
    using IxlaNo.Encryption;
    using System.Xml.Serialization;

    public class HashConfiguration
    {
        [XmlAttribute]
        public HashType Type { get; set; }

        [XmlAttribute("UseKey")]
        public bool UseKey { get; set; }

        [XmlAttribute("Iterations")]
        public int Iterations { get; set; }

        public PrivateKeyConfiguration Key { get; set; }
    }
}
