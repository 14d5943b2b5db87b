/*
 * Holds four abbreviation tables (street, unit, highway, ordinal) that XmlSerializer reads from a
 * Maps element, each as a list of Item elements with Key and Value attributes. The internal Pairs
 * properties expose each table again as a lazily built sequence of KeyValuePair<string,string>,
 * which is the input KnownWordMapper takes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Spicy.Standardization.StreetParsing
{
  /// <summary>
  /// Built from XML document.
  /// </summary>
  [XmlType("Maps")]
  public class AbbreviationsMap
  {
    #region members
    /// <summary>
    /// Backing arrays stay null until the serializer sets them; enumerating a Pairs property over a
    /// null array throws NullReferenceException at the first step, not when the property is read.
    /// </summary>
    private StringKeyValuePair[] _streetMap;
    private StringKeyValuePair[] _unitMap;
    private StringKeyValuePair[] _highwayMap;
    private StringKeyValuePair[] _ordinalMap;

    [XmlArrayItem("Item")]
    public StringKeyValuePair[] OrdinalMap
    {
      get { return _ordinalMap; }
      set { _ordinalMap = value; }
    }

    [XmlArrayItem("Item")]
    public StringKeyValuePair[] HighwayMap
    {
      get { return _highwayMap; }
      set { _highwayMap = value; }
    }

    [XmlArrayItem("Item")]
    public StringKeyValuePair[] UnitMap
    {
      get { return _unitMap;}
      set { _unitMap = value; }
    }

    [XmlArrayItem("Item")]
    public StringKeyValuePair[] StreetMap
    {
      get { return _streetMap;}
      set { _streetMap = value;}
    }

    /// <summary>
    /// Converts XML-Parsed OrdinalMap into a more nimble format
    /// </summary>
    [XmlIgnore]
    internal IEnumerable<KeyValuePair<string,string>> OrdinalMapPairs { get { return ConvertToKeyValuePairs(OrdinalMap); } }

    /// <summary>
    /// Converts XML-Parsed HighwayMap into a more nimble format
    /// </summary>
    [XmlIgnore]
    internal IEnumerable<KeyValuePair<string, string>> HighwayMapPairs { get { return ConvertToKeyValuePairs(HighwayMap); } }

    /// <summary>
    /// Converts XML-Parsed UnitMap into a more nimble format
    /// </summary>
    [XmlIgnore]
    internal IEnumerable<KeyValuePair<string, string>> UnitMapPairs { get { return ConvertToKeyValuePairs(UnitMap); } }

    /// <summary>
    /// Converts XML-Parsed StreetMap into a more nimble format
    /// </summary>
    [XmlIgnore]
    internal IEnumerable<KeyValuePair<string,string>> StreetMapPairs { get { return ConvertToKeyValuePairs(StreetMap); } }
    #endregion

    #region helper method

    /// <summary>
    /// Iterator method: nothing runs until the result is enumerated, each enumeration walks the
    /// current array again, and order and duplicate keys are kept. For example, an Item with Key
    /// "St" and Value "Street" yields the pair ("St", "Street").
    /// </summary>
    private IEnumerable<KeyValuePair<string, string>> ConvertToKeyValuePairs(StringKeyValuePair[] stringPairs)
    {
      foreach (var stringKeyValuePair in stringPairs)
      {
        yield return new KeyValuePair<string, string>(stringKeyValuePair.Key, stringKeyValuePair.Value);
      }
    }
    #endregion

    /// <summary>
    /// Key and Value are read from attributes of the Item element, and a missing attribute leaves
    /// that property null.
    /// </summary>
    public class StringKeyValuePair
    {
      private string _key;
      private string _value;
      [XmlAttribute]
      public string Key
      {
        get { return _key; }
        set { _key = value; }
      }
      [XmlAttribute]
      public string Value
      {
        get { return _value; }
        set { _value = value; }
      }
    }
  }
}
