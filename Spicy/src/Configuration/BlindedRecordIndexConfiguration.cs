/*
 * Holds the blinded record index settings read by XML serialization: its distinguished name, a
 * blocked-pair threshold, two web service endpoints, the data database and extra hash steps,
 * exposed as a configuration section.
 */
using System.Xml.Serialization;
using IxlaNo.Configuration;
using IxlaNo.Data.Configuration;

namespace Spicy.Configuration
{
  public class BlindedRecordIndexConfiguration
  {
    public string DistinguishedName { get; set; }
    public int BlockedRecordPairThreshold { get; set; }
    public WebServiceConfiguration BlindedRecordIndexService { get; set; }
    public WebServiceConfiguration IndexRequestService { get; set; }
    public DatabaseConfiguration DataDatabase { get; set; }

    [XmlAttribute]
    public bool HostIndexRequestService { get; set; }

    /// <summary>
    /// Serialized as a wrapper element whose child elements are each named Step.
    /// </summary>
    [XmlArrayItem("Step")]
    public HashConfiguration[] AdditionalHashSteps { get; set; }
  }

  public class BlindedRecordIndexConfigurationSection : SerializableConfigurationSection<BlindedRecordIndexConfiguration> { }
}
