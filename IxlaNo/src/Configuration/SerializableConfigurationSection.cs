/*
 * Lets a .NET configuration section hold any XML-serializable class: on load it reads the
 * section's outer XML and deserializes it with XmlSerializer, and on save it serializes the held
 * object back under the section name. The object lives in one field that GetConfiguration and
 * SetConfiguration read and write, so SetConfiguration changes what the next save writes.
 */
namespace IxlaNo.Configuration
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    using IxlaNo.Logging;

    public class SerializableConfigurationSection<TConfiguration> : SerializableConfigurationSectionBase<TConfiguration> where TConfiguration : class
    {
        private TConfiguration _config;

        public SerializableConfigurationSection()
        {
            // ForceSave makes the configuration system write this section on every save.
            SectionInformation.ForceSave = true;
        }

        public override TConfiguration GetConfiguration()
        {
            return _config;
        }

        public override void SetConfiguration(TConfiguration value)
        {
            _config = value;
        }

        protected override void DeserializeSection(XmlReader reader)
        {
            try
            {
                // Read moves onto the section's first node; anything other than an element fails.
                if (reader.Read() == false || reader.NodeType != XmlNodeType.Element)
                {
                    throw new InvalidOperationException("Expected element, found something else.");
                }

                string innerXml = reader.ReadOuterXml();

                XmlSerializer serializer;
                // If the section is named like the type, the type's own root name matches;
                // otherwise the root is overridden with the section name, e.g. a section named
                // Smtp holding an SmtpConfiguration.
                if (SectionInformation.Name.Equals(typeof(TConfiguration).Name))
                {
                    serializer = new XmlSerializer(typeof(TConfiguration));
                }
                else
                {
                    serializer = new XmlSerializer(typeof(TConfiguration), new XmlRootAttribute(SectionInformation.Name));
                }

                // Unknown elements are logged as warnings with line and position and otherwise
                // skipped, so they do not stop loading.
                serializer.UnknownElement += (sender, args) => SystemLog.Warn($"Unknown element '{args.Element.Name}' in configuration type '{typeof(TConfiguration).Name}'. Line {args.LineNumber}, Position {args.LinePosition}. Check file for errors or upgrade notes for deprecated elements.");

                // The XML text is encoded as UTF-8 bytes and read back through a stream.
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(innerXml)))
                {
                    _config = (TConfiguration) serializer.Deserialize(ms);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and then rethrown unchanged.
                SystemLog.LogException(ex);
                throw;
            }
        }

        protected override string SerializeSection(ConfigurationElement parentElement, string name, ConfigurationSaveMode saveMode)
        {
            // Always roots the output at the given section name, unlike loading, which uses the
            // type's name when it matches.
            XmlSerializer serializer = new XmlSerializer(typeof(TConfiguration), new XmlRootAttribute(name));
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "http://www.w3.org/2001/XMLSchema");
            namespaces.Add("", "http://www.w3.org/2001/XMLSchema-instance");

            // Omitting the XML declaration lets the result sit as a fragment inside the config
            // file.
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings { Encoding = Encoding.UTF8, OmitXmlDeclaration = true };

            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter xml = XmlWriter.Create(sw, xmlWriterSettings))
                {
                    serializer.Serialize(xml, this._config, namespaces);
                    return sw.ToString();
                }
            }
        }
    }
}
