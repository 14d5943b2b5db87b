/*
 * Does the same XML conversion as StringSerializer, but to and from XmlDocument. It writes
 * straight into a new document through a navigator writer and reads through an XmlNodeReader. A
 * null object or a null document gives null. Read failures are rethrown as ArgumentException
 * naming the type and the innermost error message.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace IxlaNo.Xml
{
  public class XmlDocumentSerializer
  {
    public static XmlDocument ObjectToXml(object obj)
    {
      if (obj == null)
        return null;

      XmlDocument document = new XmlDocument();

      // The navigator's AppendChild writer puts its nodes into the document when it is closed, so
      // the using block must end before the document is returned.
      using (XmlWriter writer = document.CreateNavigator().AppendChild())
      {
        XmlSerializer serializer = new XmlSerializer(obj.GetType());

        XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
        namespaces.Add(string.Empty, string.Empty);

        serializer.Serialize(writer, obj, namespaces);
      }

      return document;
    }

    public static object XmlToObject(XmlDocument xml, Type type)
    {
      if (type == null)
        throw new ArgumentNullException("type");

      if (xml == null)
        return null;

      try
      {
        using (XmlNodeReader reader = new XmlNodeReader(xml))
        {
          XmlSerializer serializer = new XmlSerializer(type);

          return serializer.Deserialize(reader);
        }
      }
      catch (Exception ex)
      {
        Exception current = ex;

        // The innermost exception usually holds the specific parse error, such as an XmlException
        // with its position, which the serializer's outer exception only wraps.
        while (current.InnerException != null)
          current = current.InnerException;

        throw new ArgumentException(String.Format("Invalid {0} XML: {1}", type.Name, current.Message), ex);
      }
    }

    public static T XmlToObject<T>(XmlDocument xml) where T : class
    {
      return XmlToObject(xml, typeof(T)) as T;
    }
  }
}
