/*
 * Converts objects to and from XML strings with XmlSerializer, using the object's runtime type
 * when writing and the given type when reading.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace IxlaNo.Xml
{
  public static class StringSerializer
  {
    public static string ObjectToXml(object obj)
    {
      using (StringWriter writer = new StringWriter())
      {
        // A null obj throws here, at GetType.
        XmlSerializer serializer = new XmlSerializer(obj.GetType());

        XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
        // Mapping the empty prefix to the empty namespace stops the serializer from writing the
        // xsi and xsd namespace declarations on the root element.
        namespaces.Add("", "");

        serializer.Serialize(writer, obj, namespaces);

        return writer.GetStringBuilder().ToString();
      }
    }

    public static object XmlToObject(string xml, Type type)
    {
      using (StringReader reader = new StringReader(xml))
      {
        XmlSerializer serializer = new XmlSerializer(type);

        return serializer.Deserialize(reader);
      }
    }

    public static T XmlToObject<T>(string xml) where T : class
    {
      // Returns null if the result is not a T.
      return XmlToObject(xml, typeof(T)) as T;
    }
  }
}
