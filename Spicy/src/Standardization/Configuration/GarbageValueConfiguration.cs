/*
 * Describes, for each identifier type, which values count as garbage and which count as valid, in
 * a shape XmlSerializer can read, and declares a configuration section type generic over the outer
 * holder.
 */
using System.Configuration;
using System.Xml.Serialization;
using System.Configuration.Provider;
using IxlaNo.Configuration;

namespace Spicy.Standardization.Configuration
{
  public class GarbageValueConfiguration
  {
    private IdentifierGarbageConfiguration[] _identifierGarbageCollections;

    /// <summary>
    /// Each array entry is written as an IdentifierGarbageCollection element; nothing here supplies
    /// a default, so the array is null until it is set.
    /// </summary>
    [XmlArrayItem("IdentifierGarbageCollection")]
    public IdentifierGarbageConfiguration[] IdentifierGarbageCollections
    {
      get { return _identifierGarbageCollections; }
      set { _identifierGarbageCollections = value; }
    }
  }

  public class IdentifierGarbageConfiguration
  {
    private string _identifierType;
    private string[] _garbageValues;
    private string[] _validValues;

    public string IdentifierType
    {
      get { return _identifierType; }
      set { _identifierType = value; }
    }

    /// <summary>
    /// Entries are written as GarbageValue elements, while ValidValues entries are written as
    /// ValidValue elements.
    /// </summary>
    [XmlArrayItem("GarbageValue")]
    public string[] GarbageValues
    {
      get { return _garbageValues; }
      set { _garbageValues = value; }
    }

    [XmlArrayItem("ValidValue")]
    public string[] ValidValues
    {
      get { return _validValues; }
      set { _validValues = value; }
    }
  }

  public class GarbageValueConfigurationSection : SerializableConfigurationSection<GarbageValueConfiguration>
  {
  }
}
