/*
 * Holds the XML-serialized caching settings: an optional default store configuration and a list of
 * per-concept store configurations. Each entry is matched to a concept type by the type's simple
 * name, ignoring case. Callers first call ContainsConfigurationOrDefaultFor, then take
 * GetCacheConfiguration and fall back to the default when it returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace IxlaNo.Caching
{
    public class CachingConfiguration
    {
        [XmlElement("Default")]
        public CachingStoreConfiguration DefaultConfiguration;

        [XmlArray("Stores"), XmlArrayItem("Store")]
        public List<CachingStoreConfiguration> StoreConfigurations { get; set; }

        public CachingConfiguration()
        {
            StoreConfigurations = new List<CachingStoreConfiguration>();
        }

        public CachingConfiguration(CachingStoreConfiguration defaultConfiguration)
            : this()
        {
            DefaultConfiguration = defaultConfiguration;
        }

        /// <summary>
        /// Returns true whenever a default exists, even if no store entry names this type. Only
        /// when there is no default does the answer depend on a name match.
        /// </summary>
        public bool ContainsConfigurationOrDefaultFor(Type conceptType)
        {
            if (DefaultConfiguration != null)
            {
                return true;
            }

            var conceptName = GetConceptName(conceptType);

            return StoreConfigurations.Any(c => c.ConceptName.Equals(conceptName, StringComparison.OrdinalIgnoreCase));
        }

        public CachingStoreConfiguration GetCacheConfiguration(Type conceptType)
        {
            var conceptName = GetConceptName(conceptType);

            return StoreConfigurations.FirstOrDefault(c => c.ConceptName.Equals(conceptName, StringComparison.OrdinalIgnoreCase));
        }

        private string GetConceptName(Type conceptType)
        {
            return conceptType.Name;
        }
    }
}
