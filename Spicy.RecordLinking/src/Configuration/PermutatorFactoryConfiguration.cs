/*
 * Holds the list of hash steps, serialized as Step elements inside a HashSteps element, and
 * exposes that list as a configuration section type.
 */
using IxlaNo.Configuration;
using System.Xml.Serialization;

namespace Spicy.RecordLinking.Configuration
{
    public class PermutatorFactoryConfiguration
    {
        [XmlArrayItem("Step")]
        public HashConfiguration[] HashSteps { get; set; }
    }

    public class PermutatorFactoryConfigurationSection : SerializableConfigurationSection<PermutatorFactoryConfiguration>
    {
    }
}
